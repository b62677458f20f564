/*
 * Keeps track of which tool windows are open, the role each one plays, and the order in which they
 * came forward, so a switch can find the front window and ask it to give way. A form enters
 * through Seen, where it is matched to an Expect scope by title or given a role by its type, or
 * through Register. Track then stamps the form with a sequence number and hooks its events so that
 * Changed fires. Modal dialogs pass through ModalIn and ModalOut into a per-thread list, and Open
 * sorts the live forms by stamp with modals last. Take asks a form to keep or drop its work and
 * reports whether it really went away, and Drain runs a parked open once no modal is up.
 */
using System.Runtime.CompilerServices;

namespace Calsavel;

public static class SoloSwitch
{
    public const bool SecondClickCloses = true;

    public static readonly string[] Steps = ["1 Geometry", "2 Boundaries", "3 Fluid & flow", "4 Mesh", "5 Run", "6 Post-processing"];

    /// <summary>
    /// Gives the 1-based position in Steps: "4 Mesh" gives 4, and an unknown role gives 0 because
    /// IndexOf returns -1.
    /// </summary>
    public static int StepOf(string role) => Array.IndexOf(Steps, role) + 1;
    /// <summary>
    /// Roles set explicitly through Register take precedence over TypeRole in RoleOf. These weak
    /// tables do not keep a form alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Form, string> roles = new();
    private static readonly List<WeakReference<Form>> tracked = [];
    /// <summary>
    /// Marks forms whose events are already hooked, so repeated Track calls do not attach the
    /// handlers twice.
    /// </summary>
    private static readonly ConditionalWeakTable<Form, object> hooked = new();
    /// <summary>
    /// Holds each form's boxed seq stamp. A larger stamp means the form came forward more recently,
    /// and Open sorts by it.
    /// </summary>
    private static readonly ConditionalWeakTable<Form, object> order = new();
    private static long seq;

    [ThreadStatic] private static (string Role, string[] Titles)? expect;

    /// <summary>
    /// Sets the role to give the next shown form whose title matches one of titles. Disposing the
    /// result restores the previous expectation, so scopes nest.
    /// </summary>
    public static IDisposable Expect(string role, params string[] titles)
    {
        var was = expect;
        expect = (role, titles);
        return new Undo(() => expect = was);
    }

    private sealed class Undo(Action a) : IDisposable
    {
        public void Dispose() => a();
    }

    /// <summary>
    /// Drops a leading "Calsavel…: " prefix so a title matches the bare name, e.g. "Calsavel: 4
    /// Mesh" gives "4 Mesh". Titles without that start or without ": " come back unchanged, and
    /// null becomes empty.
    /// </summary>
    private static string Bare(string title)
    {
        var t = title ?? "";
        var i = t.IndexOf(": ", StringComparison.Ordinal);
        return t.StartsWith("Calsavel", StringComparison.Ordinal) && i >= 0 ? t[(i + 2)..] : t;
    }

    internal static void Seen(Form f)
    {
        if (f is null) return;
        // A title matches either after Bare strips the prefix or when it ends in ": " plus the
        // name, ignoring case. The first matching form uses up the expectation, so only one form
        // gets the role.
        if (expect is { } e && e.Role is { } via && e.Titles is { } shown &&
            shown.Any(t => string.Equals(Bare(f.Text), t, StringComparison.OrdinalIgnoreCase)
                        || (f.Text ?? "").EndsWith(": " + t, StringComparison.OrdinalIgnoreCase)))
        {
            expect = null;
            Register(f, via);
            return;
        }

        else if (expect is { } w && w.Role is { } waiting)
            Log.Write($"switch: \"{f.Text}\" shown while {waiting}'s window is expected: not it");

        // A form that matches no expectation is tracked only if its type has a role. Other forms
        // are ignored.
        if (TypeRole(f) is not null) Track(f);
    }

    public static void Register(Form f, string role)
    {
        if (f is null || role is null) return;
        roles.AddOrUpdate(f, role);
        Track(f);
        Raise();
    }

    private static void Track(Form f)
    {
        // Restamped on every call, even for an already hooked form, so registering a form again
        // moves it to the front.
        order.AddOrUpdate(f, (object)++seq);
        if (hooked.TryGetValue(f, out _)) return;
        hooked.Add(f, f);
        lock (tracked)
        {
            // Dead or disposed entries are pruned here, only when a new form is added.
            tracked.RemoveAll(w => !w.TryGetTarget(out var x) || x.IsDisposed);
            tracked.Add(new WeakReference<Form>(f));
        }

        // Showing a form again restamps it. Hiding, closing and disposing only raise Changed so
        // listeners can recompute Open.
        f.VisibleChanged += (_, _) => { if (f.Visible) order.AddOrUpdate(f, (object)++seq); Raise(); };
        f.FormClosed += (_, _) => Raise();
        f.Disposed += (_, _) => Raise();
        if (f is PostWindow pw) pw.SoloPageChanged(Raise);
    }

    /// <summary>
    /// The PostWindow role is read at call time, so the same window can report "Report" at one
    /// moment and "6 Post-processing" at another.
    /// </summary>
    private static string? TypeRole(Form f) => f switch
    {
        BoundaryWindow => "2 Boundaries",
        MeshWindow => "4 Mesh",
        PostWindow p => p.SoloOnReportPage ? "Report" : "6 Post-processing",
        CompareWindow => "Compare",
        VideoStudio => "Video",
        Shell.TutorWindow => "CFD Tutor",
        _ => null,
    };

    public static string? RoleOf(Form f)
    {
        if (f is null || f.IsDisposed) return null;
        return roles.TryGetValue(f, out var r) ? r : TypeRole(f);
    }

    [ThreadStatic] private static List<Form>? modalsT;
    private static List<Form> modals => modalsT ??= [];
    /// <summary>
    /// Counts every modal entry on this thread, including forms with no role. The modals list holds
    /// only forms that have a role.
    /// </summary>
    [ThreadStatic] private static int depth;

    internal static void ModalIn(Form f)
    {
        depth++;
        if (RoleOf(f) is null) return;
        modals.Add(f);
        order.AddOrUpdate(f, (object)++seq);
        Raise();
    }

    internal static void ModalOut(Form f)
    {
        // Clamped so that an unmatched ModalOut cannot drive the count below zero.
        depth = Math.Max(0, depth - 1);
        if (!modals.Remove(f)) return;
        // Reach(false) runs only when the last modal with a role leaves. An exception it throws is
        // logged and not rethrown.
        if (modals.Count == 0)
            try { Reach?.Invoke(false); } catch (Exception e) { Log.Write("switch: reach: " + e.Message); }
        Raise();
    }

    public static Action<bool>? Reach;

    /// <summary>
    /// Returns the most recently entered modal that is still alive and owned by this thread.
    /// </summary>
    public static Form? Modal => modals.LastOrDefault(m => !m.IsDisposed && !m.InvokeRequired);

    public static bool InAnyModal => depth > 0;

    /// <summary>
    /// A listed modal counts as open whether or not it is visible. Any other form must be visible
    /// and not modal.
    /// </summary>
    private static bool IsOpen(Form? f) => f is not null && !f.IsDisposed && (modals.Contains(f) || (f.Visible && !f.Modal));

    public static List<Form> Open()
    {
        long Seq(Form f) => order.TryGetValue(f, out var v) ? (long)v : 0;
        var org = new List<Form>();
        lock (tracked)
            foreach (var w in tracked)
                if (w.TryGetTarget(out var f) && !f.IsDisposed && !f.InvokeRequired && IsOpen(f) && RoleOf(f) is not null && !org.Contains(f))
                    org.Add(f);
        foreach (var m in modals) if (!m.IsDisposed && !m.InvokeRequired && !org.Contains(m)) org.Add(m);
        // Non-modal forms come first and modals last, each group ordered by stamp. An unstamped
        // form gets 0 and sorts first, so the last item is the front window.
        return [.. org.OrderBy(f => modals.Contains(f) ? 1 : 0).ThenBy(Seq)];
    }

    /// <summary>
    /// Returns the role of the front window, or null when nothing is open.
    /// </summary>
    public static string? OnRole() => Open().Select(RoleOf).LastOrDefault();

    public static event Action? Changed;
    public static void Raise()
    {
        // A throwing handler is logged, but it still stops the later handlers in the invocation
        // list.
        try { Changed?.Invoke(); } catch (Exception e) { Log.Write("switch: " + e.Message); }
    }

    /// <summary>
    /// Holds one deferred open per thread. SetPending overwrites any earlier one.
    /// </summary>
    [ThreadStatic] private static (string From, Action Open)? pending;
    public static (string From, Action Open)? Pending => pending;

    internal static void SetPending(string role, Action open) => pending = (role, open);

    public static (string From, Action Open)? TakePending() { var t = pending; pending = null; return t; }

    /// <summary>
    /// Returns false while any modal is up or nothing is parked. The pending open is taken before
    /// it runs, so it can park a new one.
    /// </summary>
    public static bool Drain()
    {
        if (modals.Count > 0) return false;
        var p = TakePending();
        if (p is null) return false;
        Log.Write("switch: " + p.Value.From + " opens");
        p.Value.Open();
        return true;
    }

    /// <summary>
    /// When set, this replaces the real dialogs. It receives the title, text and answers and
    /// returns the chosen index.
    /// </summary>
    public static Func<string, string, string[], int>? TestAsk;

    private static int Ask(Form owner, string title, string text, params string[] answers)
    {
        if (TestAsk is not null) return TestAsk(title, text, answers);
        // With two answers, Confirm returning true maps to 0. Every caller treats 0 as going
        // ahead.
        if (answers.Length == 2) return Ui.Confirm(title, text, answers[0], answers[1], owner) ? 0 : 1;
        return Ui.Ask3(title, text, answers[0], answers[1], answers[2], owner);
    }

    private static string Then(string? target) => target is null ? "close it" : "open " + target;

    /// <summary>
    /// Returns true when the form is gone or was already disposed. A null target means the form is
    /// being closed for its own sake rather than for another window.
    /// </summary>
    public static bool Take(Form f, string? target)
    {
        if (f is null || f.IsDisposed) return true;
        var role = RoleOf(f);

        bool took;
        try
        {
            // AsXOnOwnButton returns null for forms that need their own handling, and those fall
            // through to the switch below.
            if (target is null && AsXOnOwnButton(f, role) is { } x)
                took = x;
            else
                took = f switch
                {
                    BoundaryWindow bw => bw.SoloTake(),
                    MeshWindow mw => TakeMesh(mw, target),
                    PostWindow pw => TakePost(pw, target),
                    VideoStudio vs => TakeVideo(vs, target),
                    Shell.TutorWindow tw => TakeTutor(tw, target),
                    CompareWindow => CloseLikeX(f),
                    _ => role switch
                    {
                        "5 Run" => RunDialog.SoloKeepNow(),
                        "Suggest an improvement" => TakeSuggest(f, target),
                        "AI study" => TakeAi(f, target),
                        "Explore Calsavel" => CloseLikeX(f),
                        _ => PressOk(f),
                    },
                };
            // Taking alone is not enough: the form must also really be gone, since a handler may
            // report true while the form stays, for example when a close is cancelled.
            var gone = took && Gone(f);
            Log.Write($"switch: {role} {(gone ? "took its change and closed" : "stayed open")}"
                + (target is not null ? " (for " + target + ")" : " (its own button)"));
            return gone;
        }
        catch (Exception e) { Log.Write("switch: " + role + ": " + e); return false; }
    }

    public static bool CloseForExit(Form f) => Take(f, null);

    /// <summary>
    /// A listed modal counts as gone once it has a DialogResult. Any other form counts as gone once
    /// it is hidden.
    /// </summary>
    private static bool Gone(Form f)
        => f.IsDisposed || (!modals.Contains(f) ? !f.Visible : f.DialogResult != DialogResult.None);

    internal static void Press(Button b)
    {
        // PerformClick does nothing on a button that cannot be selected, so the protected OnClick
        // is invoked through reflection instead.
        if (b.CanSelect) b.PerformClick();
        else typeof(Control).GetMethod("OnClick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(b, [EventArgs.Empty]);
    }

    /// <summary>
    /// Yields every descendant in depth-first order, each parent before its children.
    /// </summary>
    private static IEnumerable<Control> All(Control c)
    {
        foreach (Control k in c.Controls)
        {
            yield return k;
            foreach (var d in All(k)) yield return d;
        }
    }

    private static bool PressOk(Form f)
    {
        // A visible, enabled "Next:" button wins over the AcceptButton. The first one found in
        // depth-first order is used.
        var ok = All(f).OfType<Button>().FirstOrDefault(b => b.Visible && b.Enabled
            && (b.Text ?? "").StartsWith("Next:", StringComparison.Ordinal));

        if (ok is not null)
        {
            Press(ok);
            // Pending navigation is cleared only when the press actually closed the form, either
            // with OK or by disposing it.
            if (f.DialogResult == DialogResult.OK || f.IsDisposed) { Ui.PendingNav = null; Ui.PendingRow = null; }
            return true;
        }

        if (f.AcceptButton is Button b && b.Visible && b.Enabled)
        {
            Press(b);
            return true;
        }

        return CloseLikeX(f);
    }

    private static bool CloseLikeX(Form f)
    {
        // Always returns true, even if Close throws. Gone then decides whether the form really
        // left.
        try { f.Close(); } catch (Exception e) { Log.Write("switch: close: " + e.Message); }
        return true;
    }

    /// <summary>
    /// Arm order matters: a MeshWindow at the "settings" stage is closed like its × button, and
    /// every other stage goes to TakeMesh.
    /// </summary>
    private static bool? AsXOnOwnButton(Form f, string? role) => f switch
    {
        BoundaryWindow bw => bw.SoloCloseAsX(),
        MeshWindow { Stage: "settings" } mw => PressX(mw),
        MeshWindow => null,
        PostWindow or VideoStudio or Shell.TutorWindow or CompareWindow => null,
        _ when role is "Suggest an improvement" or "AI study" or "Explore Calsavel" => null,
        _ => PressX(f),
    };

    private static bool PressX(Form f)
    {
        try
        {
            if (PanelClose.Has(f)) PanelClose.Press(f);
            else f.Close();
        }
        catch (Exception e) { Log.Write("switch: ×: " + e.Message); }
        return true;
    }

    private static bool TakeMesh(MeshWindow mw, string? target)
    {
        var stage = mw.Stage;
        // While checking, the window is closed, yet false is returned.
        if (stage == "checking") { CloseLikeX(mw); return false; }
        bool run = false;
        if (stage == "generating")
        {
            var t = Ask(mw, "4 Mesh", target is null
                ? "The mesh is being made. Close 4 Mesh and let the mesh go on (it is the study's mesh when it is done), stop the mesh and close, or stay?"
                : $"The mesh is being made. Open {target} and let the mesh go on (it is the study's mesh when it is done), stop the mesh and {Then(target)}, or stay in 4 Mesh?",
                target is null ? "Close, keep meshing" : "Open " + target + ", keep meshing",
                target is null ? "Stop the mesh and close" : "Stop the mesh and open " + target,
                "Stay in 4 Mesh");
            // Answers are 0 to keep meshing, 1 to stop, and 2 to stay. Only answer 1 sets run, and
            // stages other than generating pass false.
            if (t == 2) return false;
            run = t == 1;
        }
        mw.SoloKeepAndClose(run);
        return true;
    }

    private static bool TakePost(PostWindow pw, string? target)
    {
        var doing = pw.SoloMakingWhat();
        // The question is asked only while SoloMakingWhat reports work in progress, and that text
        // is put in front of the question. Any answer other than 0 keeps the window.
        if (doing is not null && Ask(pw, "6 Post-processing", doing + " " + (target is null
            ? "Close 6 Post-processing?"
            : "Close 6 Post-processing and open " + target + "?"),
            target is null ? "Close" : "Open " + target, "Stay") != 0)
            return false;
        return CloseLikeX(pw);
    }

    private static bool TakeVideo(VideoStudio vs, string? target)
    {
        // The film check is skipped when not filming, so the window closes straight away.
        if (vs.SoloFilming && Ask(vs, "Video", "A film is being made. Stop it and " + Then(target) + "? The frames made so far are discarded.",
            target is null ? "Stop the film and close" : "Stop the film and open " + target, "Keep filming") != 0)
            return false;
        return CloseLikeX(vs);
    }

    private static bool TakeTutor(Shell.TutorWindow tw, string? target)
    {
        if (tw.Answering && Ask(tw, "CFD Tutor", "The Tutor is writing its answer. Close the Tutor and " + Then(target) + "? The answer is not shown.",
            target is null ? "Close" : "Open " + target, "Wait for the answer") != 0)
            return false;
        return CloseLikeX(tw);
    }

    private static bool TakeAi(Form f, string? target)
    {
        // The prompt appears only while the current AI study is waiting for an answer. A null
        // Current means the form just closes.
        if (AiStudy.Current?.SoloAnswering == true
            && Ask(f, "AI study", "AI study is waiting for the AI's answer. Close AI study and " + Then(target) + "? The answer is not shown.",
                target is null ? "Close" : "Open " + target, "Wait for the answer") != 0)
            return false;
        return CloseLikeX(f);
    }

    private static bool TakeSuggest(Form f, string? target)
    {
        // Any multiline text box with non-blank text counts as an unsent suggestion.
        if (All(f).OfType<TextBox>().Any(t => t.Multiline && !string.IsNullOrWhiteSpace(t.Text))
            && Ask(f, "Suggest an improvement", "Your suggestion is not sent yet. Discard it and " + Then(target) + "?",
                target is null ? "Discard" : "Discard it and open " + target, "Keep writing") != 0)
            return false;
        return CloseLikeX(f);
    }
}
