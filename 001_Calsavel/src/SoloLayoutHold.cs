namespace Calsavel;

/// <summary>Holds the layout of a control tree while it is rebuilt or restyled, and lets it go in one pass.</summary>
public static class SoloLayoutHold
{
    /// <summary>Suspends the layout of <paramref name="root"/> and of <paramref name="all"/>; the list it returns starts with the root.</summary>
    public static List<Control> Hold(Control root, IEnumerable<Control> all)
    {
        var held = new List<Control> { root };
        held.AddRange(all.Where(c => c != null && c != root));
        foreach (var c in held) c.SuspendLayout();
        return held;
    }

    public static List<Control> Hold(Control root) => Hold(root, Enumerable.Empty<Control>());

    /// <summary>Resumes the held controls, inner ones first; the root lays itself out again.</summary>
    public static void Release(List<Control>? held)
    {
        if (held == null) return;
        for (int i = held.Count - 1; i >= 0; i--)
            try { if (!held[i].IsDisposed) held[i].ResumeLayout(i == 0); } catch { }
    }
}
