/*
 * Builds the Explore page from the Page table twice: once as a window of labels and links, and
 * once as HTML written to explore.html. Each link is "ask/" or "example/" followed by an escaped
 * value, and Act decodes it again. Only one window is kept in current, and it is cleared when that
 * window closes. Ready-made examples from SoloExamples.List are added after the table when there
 * are any.
 */
namespace Calsavel;

/// <summary>Explore Calsavel: one page of what Calsavel does, by the question you have. Each line
/// asks the CFD Tutor its question; the examples open a ready-made study. The page is also written
/// to explore.html in Calsavel's home (links calsavel://ask/… and calsavel://example/…).</summary>
public static class Explore
{
    /// <summary>
    /// The open Explore window; null or disposed means Show builds a new one.
    /// </summary>
    static Form? current;

    // (heading, lines of (what Calsavel does, the question for the Tutor))
    static readonly (string, (string, string)[])[] Page =
    {
        ("Your part", new[]
        {
            ("Open a STEP file (.step, .stp) from any CAD system: Calsavel reads its solids in the file's own units.", "How do I open my part?"),
            ("Set which way is up, so gravity and the floor are where you mean them.", "How do I set the up direction of my part?"),
        }),
        ("The six steps of a study", new[]
        {
            ("1 Geometry: " + Shell.ShellForm.StepTips[0], "Where is the fluid in my study?"),
            ("2 Boundaries: " + Shell.ShellForm.StepTips[1], "How do I set an inlet and an outlet?"),
            ("3 Fluid & flow: " + Shell.ShellForm.StepTips[2], "Which fluid and turbulence model should I use?"),
            ("4 Mesh: " + Shell.ShellForm.StepTips[3], "How fine should my mesh be?"),
            ("5 Run: " + Shell.ShellForm.StepTips[4], "How do I run the simulation?"),
            ("6 Post-processing: " + Shell.ShellForm.StepTips[5], "How do I read the results of a run?"),
        }),
        ("After a run", new[]
        {
            ("Report: the views you saved, arranged, then made as PDF, Word or PowerPoint.", "How do I make a report?"),
            ("Video: a film of the flow of a run with 3D results.", "How do I make a video of the flow?"),
            ("Compare: two runs or studies side by side, with what differs.", "How do I compare two runs?"),
            ("Variants: carry a study over to another STEP file of the part and run it again.", "How do I run the same study on a changed part?"),
        }),
        ("Help on the way", new[]
        {
            ("AI study: say what shall be simulated and which results you want; the AI proposes a plan.", "What can the AI study do?"),
            ("CFD Tutor: ask in your own words; it answers from your study's set-up with a button for each command.", "What can I ask the CFD Tutor?"),
        }),
    };

    /// <summary>Opens the Explore window, or brings the open one to the front.</summary>
    public static void Show(Action<string>? onExample)
    {
        // An open window is only brought forward, so its links keep the onExample passed when it
        // was built.
        if (current != null && !current.IsDisposed) { Ui.Front(current); return; }
        var html = Html();
        // The HTML is rewritten each time a window is built; a write failure is only logged and
        // the window still opens.
        try { Directory.CreateDirectory(SoloPaths.Home); File.WriteAllText(SoloPaths.Under("explore.html"), html); }
        catch (Exception e) { Log.Write("explore: page not written: " + e.Message); }
        var f = Ui.Get("Explore Calsavel", 460, 560);
        var list = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, BackColor = Card.Bg };
        // Labels wrap at this width because their MaximumSize has zero height.
        int w = Ui.Px(420);
        Label Text(string t, bool head = false) => new Label
        {
            Text = t, AutoSize = true, MaximumSize = new Size(w, 0), UseMnemonic = false, ForeColor = Card.Ink,
            Font = head ? new Font("Segoe UI", 10f, FontStyle.Bold) : null, Margin = new Padding(0, head ? Ui.Px(10) : Ui.Px(4), 0, 0)
        };
        // Each click hands the link's value, the form and the callback captured here to Act.
        LinkLabel Link(string t, string link) { var l = new LinkLabel { Text = t, AutoSize = true, UseMnemonic = false }; l.LinkClicked += (_, _) => Act(f, link, onExample); return l; }
        foreach (var (head, lines) in Page)
        {
            list.Controls.Add(Text(head, true));
            foreach (var (what, ask) in lines)
            {
                list.Controls.Add(Text(what));
                list.Controls.Add(Link("Ask the Tutor: " + ask, "ask/" + Uri.EscapeDataString(ask)));
            }
        }
        var examples = SoloExamples.List();
        // The examples heading appears only when at least one example exists.
        if (examples.Count > 0)
        {
            list.Controls.Add(Text("Ready-made studies to try", true));
            foreach (var x in examples)
                list.Controls.Add(Link(x.Name + (x.Note != null ? ": " + x.Note : ""), "example/" + Uri.EscapeDataString(x.Key)));
        }
        f.Controls.Add(list);
        SoloWindows.PlaceExplore(f);
        // Each resize records the form's size under the form; the close handler removes the entry.
        f.ResizeEnd += (_, _) => SoloWindows.ExploreWant[f] = f.Size;
        // current is cleared only if it still refers to this form.
        f.FormClosed += (_, _) => { SoloWindows.ExploreWant.Remove(f); if (current == f) current = null; };
        Ui.Modeless(f);
        current = f;
    }

    /// <summary>A link of the page: "example/KEY" opens that example, "ask/QUESTION" asks the Tutor.</summary>
    static void Act(Form f, string link, Action<string>? onExample)
    {
        // The prefixes are 8 and 4 characters long, which the Substring calls skip; a null
        // onExample falls back to SoloExplore.OpenExample.
        if (link.StartsWith("example/"))
        {
            var key = Uri.UnescapeDataString(link.Substring(8));
            Log.Write("explore: example " + key);
            (onExample ?? SoloExplore.OpenExample)?.Invoke(key);
        }
        else if (link.StartsWith("ask/")) SoloExplore.Ask(Uri.UnescapeDataString(link.Substring(4)));
        else Log.Write("explore: unknown link " + link);
    }

    static string Html()
    {
        // Visible text is HTML-encoded, while link targets use the same URI escaping as the
        // window's links.
        string E(string s) => System.Net.WebUtility.HtmlEncode(s);
        var sb = new System.Text.StringBuilder("<!DOCTYPE html><html><head><meta charset='utf-8'><title>Explore Calsavel</title>" +
            "<style>body{font-family:'Segoe UI',sans-serif;margin:16px;color:#1f2937}h2{font-size:15px;margin-top:18px}p{margin:6px 0}</style></head><body><h1>Explore Calsavel</h1>");
        foreach (var (head, lines) in Page)
        {
            sb.Append("<h2>").Append(E(head)).Append("</h2>");
            foreach (var (what, ask) in lines)
                sb.Append("<p>").Append(E(what)).Append(" <a href='calsavel://ask/").Append(Uri.EscapeDataString(ask)).Append("'>Ask the Tutor</a></p>");
        }
        var examples = SoloExamples.List();
        if (examples.Count > 0)
        {
            sb.Append("<h2>Ready-made studies to try</h2>");
            // The note follows the link outside the anchor and is HTML-encoded.
            foreach (var x in examples)
                sb.Append("<p><a href='calsavel://example/").Append(Uri.EscapeDataString(x.Key)).Append("'>").Append(E(x.Name)).Append("</a>")
                  .Append(x.Note != null ? " " + E(x.Note) : "").Append("</p>");
        }
        return sb.Append("</body></html>").ToString();
    }
}
