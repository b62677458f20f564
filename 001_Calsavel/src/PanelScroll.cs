using System;
using System.Linq;
using System.Windows.Forms;

namespace Calsavel;

/// <summary>Scrolling a just-opened panel to the control it is opened
/// for.</summary>
public static class PanelScroll
{
    /// <summary>Focuses the link and brings the named box (or its flow
    /// panel), else the link, into view.</summary>
    public static void Opened(Form f, string link, string box)
    {
        try
        {
            var all = All(f).ToList();
            // The first link whose text contains the given text is used; a null text counts as
            // empty.
            var link0 = all.OfType<LinkLabel>().FirstOrDefault(x => (x.Text ?? "").Contains(link));
            var box0 = box == null ? null : all.FirstOrDefault(x => x.AccessibleName == box);
            // The box's flow panel is preferred, so its whole group comes into view.
            var on = (Control?)box0?.Parent as FlowLayoutPanel ?? box0 ?? link0;
            if (on == null) return;
            // The link takes the focus first; then every scrolling parent
            // brings the link and the target into view.
            try
            {
                if (link0 != null && link0.CanSelect) f.ActiveControl = link0;
            }
            catch { /* the link takes no focus; the rest still scroll */ }
            for (var c = on.Parent; c != null && c != f; c = c.Parent)
                if (c is ScrollableControl s && s.AutoScroll)
                {
                    // The link is scrolled first and the target last, so the target wins when both
                    // cannot show.
                    if (link0 != null && s.Contains(link0)) s.ScrollControlIntoView(link0);
                    s.ScrollControlIntoView(on);
                }
        }
        catch (Exception ex) { Log.Write("panel scroll: " + ex.Message); }
    }

    /// <summary>
    /// Controls come in pre-order, parents before their children, so the first match is the
    /// outermost.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<Control> All(Control c)
    {
        foreach (Control k in c.Controls)
        {
            yield return k;
            foreach (Control m in All(k)) yield return m;
        }
    }
}
