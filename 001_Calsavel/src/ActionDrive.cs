using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows.Forms;

namespace Calsavel;

/// <summary>
/// Walks the standalone's dialogs without a person at the screen.
///
/// Modal dialogs routed through <see cref="Ui.TestModal"/> are answered with the buttons
/// planned through <see cref="Answer"/>, and every window that came up is recorded in
/// <see cref="Dialogs"/>. Modeless windows routed through <see cref="Ui.TestModeless"/>
/// are collected and disposed at the end. A window nobody planned for fails the action
/// with a message in <see cref="Problems"/> instead of waiting for a person.
/// </summary>
public sealed class ActionDrive
{
    private readonly StepPartModel part;
    private readonly List<Form> modeless = new();

    private readonly List<(string Title, string Button)> plan = new();
    public readonly List<string> Problems = new();
    public readonly JsonArray Dialogs = new();

    private ActionDrive(StepPartModel part) => this.part = part;

    /// <summary>
    /// Runs <paramref name="script"/> with the standalone's modal and
    /// modeless dialog seams answered by this drive.
    /// </summary>
    public static ActionDrive With(StepPartModel part, Action<ActionDrive> script)
    {
        var d = new ActionDrive(part);
        // The guard goes in before the drive's own seams, so a window shown
        // outside them is reported rather than put on the screen.
        NoScreenGuard.Install();
        // The previous seams are kept so the finally block can restore them, even when the script
        // throws.
        var prevModal = Ui.TestModal;
        var prevModeless = Ui.TestModeless;

        Ui.TestModal = d.Modal;
        Ui.TestModeless = f => d.modeless.Add(f);
        try
        {
            script(d);
        }
        catch (Exception ex)
        {
            // Expected failures add only their message. Anything else adds the full exception text
            // with its stack trace, so its origin can be found.
            d.Problems.Add(ex is DriveFailed || ex is ShownWithoutScreen ||
                            ex is Calsavel.CadShape.NotInStepPart
                ? ex.Message
                : ex.ToString());
        }
        finally
        {
            Ui.TestModal = prevModal;
            Ui.TestModeless = prevModeless;
            foreach (var claim in NoScreenGuard.Violations)
                d.Problems.Add("NOT ALLOWED ON THE DESK: " + claim);

            // A planned answer the action never asks is a mismatch, exactly as
            // a window the action DOES ask about that the run never gave is.
            var unasked = d.plan.Select(p => $"\"{p.Title}\" → {p.Button}").ToList();
            // Leftover answers are reported only when nothing else went wrong. This keeps an early
            // failure from being buried under answers it never reached.
            if (unasked.Count > 0 && d.Problems.Count == 0)
                d.Problems.Add("questions planned but never asked: " + string.Join(", ", unasked));

            // Modeless windows are disposed even after a failure. A throwing Dispose is swallowed
            // so the rest still get disposed and the result is not replaced.
            foreach (var f in d.modeless)
                try { if (!f.IsDisposed) f.Dispose(); } catch { }
        }
        return d;
    }

    /// <summary>Questions this action asks and the buttons it answers with.</summary>
    public void Answer(string title, string button) => plan.Add((title, button));

    private DialogResult Modal(Form f)
    {
        Drive.Open(f);
        var title = Drive.Title(f);
        var texts = Drive.Texts(f).ToList();
        // A planned answer matches when the window's title contains its
        // title, ignoring case.
        var i = plan.FindIndex(p => title.IndexOf(p.Title, StringComparison.OrdinalIgnoreCase) >= 0);
        // Every window is recorded before the check below, so an unexpected one still shows up in
        // Dialogs with a null answer.
        Dialogs.Add(new JsonObject
        {
            ["title"] = title,
            ["texts"] = new JsonArray(texts.Select(t => (JsonNode)t).ToArray()),
            ["answer"] = i >= 0 ? plan[i].Button : null,
        });
        if (i < 0)
            throw new DriveFailed("A window the action driver did not expect came up: \"" +
                                   title + "\": " + string.Join(" | ", texts));
        var button = Drive.Find<System.Windows.Forms.Button>(f,
            b => b.Text == plan[i].Button, $"the button \"{plan[i].Button}\" of \"{title}\"");
        // Each planned answer is used once. Two windows with the same title need two Answer calls,
        // and FindIndex takes them in the order they were planned.
        plan.RemoveAt(i);
        Drive.Click(button);
        Drive.Register(f);
        // A result set on the form by the click wins. Otherwise the clicked button's own
        // DialogResult is returned.
        return f.DialogResult == DialogResult.None ? button.DialogResult : f.DialogResult;
    }

    /// <summary>
    /// Opens the real run window with the real run context, raises Shown the
    /// way ShowDialog does, and lets its countdown tick. The worker thread is
    /// never started — there is no solve in a checker drive.
    /// </summary>
    public Form RunWindow()
    {
        SoloWindows.OpenRunStatus(part, null, null);
        // The newest modeless window that is still undisposed is taken to be the run window.
        var w = modeless.LastOrDefault(f => !f.IsDisposed)
            ?? throw new DriveFailed("The run window did not open.");
        Drive.Open(w);
        Drive.RaiseShown(w);
        // Two ticks, each followed by a message pump, so the countdown has moved before the caller
        // looks at the window.
        for (var i = 0; i < 2; i++) { SoloWindows.Tick(part); Drive.Pump(3); }
        return w;
    }

    /// <summary>The enabled buttons the operator can see.</summary>
    public static List<string> Buttons(Form w) =>
        Drive.All(w).OfType<System.Windows.Forms.Button>().Where(Drive.OnScreen).Select(b => b.Text).ToList();

    /// <summary>
    /// Presses the first visible button of the window whose text starts with one of
    /// <paramref name="starts"/>; false when there is none.
    /// </summary>
    public bool Press(Form w, params string[] starts)
    {
        // The first match in Drive.All order wins. Prefixes compare ordinally, so case matters.
        var b = Drive.All(w).OfType<System.Windows.Forms.Button>()
            .Where(Drive.OnScreen)
            .FirstOrDefault(x => starts.Any(s => x.Text.StartsWith(s, StringComparison.Ordinal)));
        if (b is null) return false;
        Drive.Steps.Add($"run window: \"{b.Text}\"");
        Drive.Click(b);
        Drive.Pump(3);
        return true;
    }

    /// <summary>The run window, opened on first use, with its action boxes by name.</summary>
    public RunView Window => window ??= new RunView(RunWindow());
    private RunView? window;

    public sealed record Box(Control Inner);

    /// <summary>The run window's boxes: "length" holds Run longer, "endtime" the transient run from this result.</summary>
    public sealed class RunView(Form form)
    {
        public Form Form => form;
        public Named Boxes { get; } = new(form);
    }

    public sealed class Named(Form form)
    {
        private static readonly Dictionary<string, string[]> holds = new()
        {
            ["length"] = ["Run longer"], ["endtime"] = ["Continue as transient", "Switch to unsteady flow"],
        };
        /// <summary>The box holding the named action's button, when the window shows it.</summary>
        public Box? this[string name] =>
            Drive.All(form).OfType<Button>().Where(Drive.OnScreen).FirstOrDefault(b => holds[name].Any(s => b.Text.StartsWith(s, StringComparison.Ordinal))) is { } b
                ? new Box(b.Parent!)
                : throw new DriveFailed($"The run window shows no \"{holds[name][0]}\": " + string.Join(" | ", Buttons(form)));
    }

    /// <summary>Presses the action's button in its box; questions that may come are answered as planned.</summary>
    private void PressIn(Control inner, params string[] starts)
    {
        var b = Drive.All(inner).OfType<Button>().Where(Drive.OnScreen).FirstOrDefault(x => starts.Any(s => x.Text.StartsWith(s, StringComparison.Ordinal)))
            ?? throw new DriveFailed($"The run window's box has no \"{starts[0]}\".");
        Drive.Steps.Add($"run window: \"{b.Text}\"");
        Drive.Click(b);
        Drive.Pump(3);
    }

    /// <summary>An answer to a question the action asks only in some cases: dropped when it was not asked.</summary>
    private void Maybe(string title, string button, Action act)
    {
        plan.Add((title, button));
        try { act(); } finally { plan.Remove((title, button)); }
    }

    public void RunAgainLonger(Control inner) => Maybe("Run longer", "Run longer", () => PressIn(inner, "Run longer"));

    public void RunTransient(Control inner) =>
        Maybe("continue as transient", "Start transient", () => Maybe("switch to unsteady flow", "Switch",
            () => PressIn(inner, "Continue as transient", "Switch to unsteady flow")));

    /// <summary>The run window's Discard results, answered Yes.</summary>
    public void Discard()
    {
        Answer("discard results", "Yes");
        if (!Press(Window.Form, "Discard results")) throw new DriveFailed("The run window shows no \"Discard results\": " + string.Join(" | ", Buttons(Window.Form)));
    }

    /// <summary>The active study's "Delete study…", answered Delete study; whether it was deleted.</summary>
    public bool DeleteStudy()
    {
        Answer("delete study", "Delete study");
        Drive.Steps.Add("study menu: \"Delete study…\"");
        return SoloWindows.DeleteStudy(part, null, null, Studies.ActiveId(part.Doc), true);
    }
}
