/*
 * Runs a chat with the AI that ends in a checked study plan, then applies that plan, starts its
 * run and reports the outcome. Send adds the user's turn to said and asks through Ask, and Answer
 * shows the reply. Answer also stores the reply's plan and sets ready, which alone enables Go. Go
 * applies the plan, submits the run and hands the job folder to Watch, which polls once a second;
 * a finished run leads to AnswerFromRun, a second question carrying the run's summary. busy,
 * ready, plan, jobFolder and stop are shared across these steps and gate the buttons.
 */
using System.Text.Json;
using Calsavel.CadShape;

namespace Calsavel;

/// <summary>The AI study window: a chat that proposes a study plan and runs it on Go.
/// Every question goes out through AiAssist (the engine's ai_solo.py answers it); the plan is
/// checked with AiStudy.Problems before Go may apply it.</summary>
public sealed class AiStudyWindow
{
    const string Free = "AI study is in the full version. Without it, set up the study by hand in the six steps, run it, and read the results and the verdict.";
    readonly SoloAi.Host host;
    readonly PartDocument doc;
    readonly Form f;
    readonly TextBox input;
    readonly Button send, go;
    readonly RichTextBox log;
    readonly Label status;
    /// <summary>
    /// busy covers a pending question or set-up; ready is true only while the last plan received
    /// had no problems and no red check.
    /// </summary>
    bool busy, ready, reported;
    /// <summary>
    /// Holds the last object-valued plan the AI sent; it is sent back with every later study_plan
    /// request so the AI can revise it, and it stays set when a later answer carries no plan.
    /// </summary>
    JsonElement? plan;
    string jobFolder;
    /// <summary>
    /// The handle AiAssist.Wait returns for a pending question; both Wait callbacks set it to null,
    /// so it is non-null only while an answer is awaited.
    /// </summary>
    Action stop;
    readonly List<object> said = new();     // the conversation so far, sent with every turn

    public AiStudyWindow(SoloAi.Host host, PartDocument doc)
    {
        this.host = host; this.doc = doc;
        f = Ui.NewForm("AI study");
        var stack = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Dock = DockStyle.Fill };
        stack.Controls.Add(log = new RichTextBox { ReadOnly = true, Width = Ui.Px(520), Height = Ui.Px(300), BackColor = Color.White, AccessibleName = "The conversation" });
        stack.Controls.Add(input = new TextBox { Multiline = true, Width = Ui.Px(520), Height = Ui.Px(56), AccessibleName = "What you want to study", ScrollBars = ScrollBars.Vertical });
        stack.Controls.Add(status = new Label { AutoSize = true, MaximumSize = new Size(Ui.Px(520), 0), UseMnemonic = false, ForeColor = Ui.Note });
        var row = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill };
        row.Controls.Add(go = new Button { Text = "Go: set up and run", AutoSize = true, Enabled = false });
        row.Controls.Add(send = new Button { Text = "Send", AutoSize = true, MinimumSize = new Size(Ui.Px(80), 0) });
        stack.Controls.Add(row);
        f.Controls.Add(stack);
        send.Click += (_, _) => Send();
        go.Click += (_, _) => Go();
        // Closing the window ends a pending wait; any exception is swallowed so the close always
        // completes.
        f.FormClosed += (_, _) => { try { stop?.Invoke(); } catch { } };
        if (SoloPlan.IsFree) { Say(Free); status.Text = Free; }
        else Say("Tell me what you want to know about this part: where the fluid flows, what makes heat, what you want to find out. I propose a study; Go sets it up and runs it.");
    }

    public bool Gone => f.IsDisposed;
    public Form SoloForm => f;
    /// <summary>Waiting for the AI's answer.</summary>
    public bool SoloAnswering => busy && stop != null;
    public void Front() => Ui.Front(f);
    public void ShowWindow() => Ui.Modeless(f, Ui.Owner);

    /// <summary>
    /// Entries are separated by a blank line; once the form is disposed nothing is written.
    /// </summary>
    void Say(string text) { if (!f.IsDisposed) log.AppendText((log.TextLength > 0 ? "\n\n" : "") + text); }

    // One question to the AI, or the test's fake answer in its place.
    void Ask(object request, Action<JsonElement> done, Action<string> failed)
    {
        // The fake answer is parsed and cloned so it outlives its JsonDocument, then cleared so
        // only one question is faked; done runs before Ask returns.
        if (!string.IsNullOrEmpty(AiStudy.TestFake))
        {
            var fake = JsonDocument.Parse(AiStudy.TestFake).RootElement.Clone();
            AiStudy.TestFake = null;
            done(fake);
            return;
        }
        string dir;
        // If sending throws, failed gets the message at once and no wait starts.
        try { dir = AiAssist.Send(request); }
        catch (Exception e) { failed(e.Message); return; }
        // Progress shows the seconds waited in the status line; both outcomes clear stop before
        // passing on.
        stop = AiAssist.Wait(dir, s => status.Text = $"Waiting for the AI… {s} s",
            a => { stop = null; done(a); }, w => { stop = null; failed(w); });
    }

    void Send()
    {
        string q = input.Text.Trim();
        if (q.Length == 0) { status.Text = "Type what you want to study first."; return; }
        if (SoloPlan.IsFree) { status.Text = Free; Say(Free); return; }
        Say("You: " + q);
        input.Clear();
        // The user's turn is added before asking, so the request already contains it.
        said.Add(new { role = "user", text = q });
        // Both buttons stay off while waiting; on failure Send comes back and Go returns only if
        // the previous plan was ready.
        busy = true; send.Enabled = go.Enabled = false;
        status.Text = "Asking the AI…";
        // On the first turn plan is still null; later turns carry the plan the AI last proposed.
        Ask(new { task = "study_plan", conversation = said, part = AiStudy.Describe(doc), plan }, Answer,
            why => { busy = false; send.Enabled = true; go.Enabled = ready; status.Text = why; Say("No answer: " + why); });
    }

    // The AI's answer: its words, and the plan it proposes, checked before Go is offered.
    void Answer(JsonElement a)
    {
        // A reply without text adds nothing to the log or to said.
        string text = AiStudy.S(a, "text") ?? "";
        if (text.Length > 0) { Say("AI: " + text); said.Add(new { role = "ai", text }); }
        // A plan counts only when the answer is an object whose "plan" is an object; otherwise p
        // stays default, so the stored plan and ready keep their earlier values.
        JsonElement p = a.ValueKind == JsonValueKind.Object && a.TryGetProperty("plan", out JsonElement pe) && pe.ValueKind == JsonValueKind.Object ? pe.Clone() : default;
        if (p.ValueKind == JsonValueKind.Object)
        {
            plan = p;
            var problems = AiStudy.Problems(doc, p);
            var checks = AiStudy.Checklist(p);
            Say("The plan: " + (AiStudy.S(p, "name") ?? "AI study") + " (" + AiStudy.S(p, "type") + ", " + AiStudy.Fineness(p) + " mesh)\n  " + string.Join("\n  ", AiStudy.Values(doc, p)));
            foreach (var c in checks) Say((c.Level == "red" ? "⚠ " : "• ") + c.Text);
            foreach (string pr in problems) Say("Not yet: " + pr);
            // For example, no problems and only non-red checks give ready true; one red check or
            // one problem keeps Go off.
            ready = problems.Count == 0 && !checks.Any(c => c.Level == "red");
        }
        busy = false; send.Enabled = true; go.Enabled = ready;
        // With no plan ever received the status is cleared; with a plan that is not ready the user
        // is asked to reply to the listed points.
        status.Text = ready ? "Go sets this study up and runs it." : plan == null ? "" : "Answer the points above, then send again.";
    }

    // Go: the plan is applied to the part as one study, and its run is sent.
    void Go()
    {
        // The pattern match unwraps the nullable plan; without a ready plan Go does nothing.
        if (!ready || plan is not JsonElement p) return;
        // jobFolder is reset so the finally block can tell whether a run was sent.
        busy = true; send.Enabled = go.Enabled = false; reported = false; jobFolder = null;
        status.Text = "Setting the study up…";
        try
        {
            // host.AiSaveFirst runs before the plan touches the part.
            host.AiSaveFirst(doc);
            var (ok, report) = AiStudy.Apply(host, doc, p);
            if (!ok) { Say("The study could not be set up:\n" + report); status.Text = "The study is not ready to run."; return; }
            string r = host.Api.Submit();
            // Submit must reply "OK " and the job folder, e.g. "OK jobs/run7" gives jobFolder
            // "jobs/run7"; any other reply is shown and the run counts as not sent.
            if (!r.StartsWith("OK ")) { Say("The run was not sent: " + r); status.Text = "The run was not sent."; return; }
            jobFolder = r.Substring(3).Trim();
            Say("The study is set up and its run is sent: " + Path.GetFileName(jobFolder));
            status.Text = "Running…";
            Watch();
        }
        catch (Exception e) { Say("The study could not be set up: " + e.Message); status.Text = e.Message; }
        finally { busy = false; send.Enabled = true; go.Enabled = ready && jobFolder == null; }
    }

    // Follows the run until it ends; then the results open and the AI answers from its numbers.
    void Watch()
    {
        // A WinForms timer ticks on the UI thread, so the tick can update the controls directly.
        var t = new System.Windows.Forms.Timer { Interval = 1000 };
        t.Tick += (_, _) =>
        {
            // A closed window stops the polling.
            if (f.IsDisposed) { t.Dispose(); return; }
            var st = RunState.Read(jobFolder);
            // These four states keep polling; any other state ends the watch, and only "done"
            // leads to the results.
            if (st.Status is "none" or "queued" or "running" or "unknown") { status.Text = st.Status == "running" ? $"Running… {st.Iteration} of {st.Total}" : "Waiting for the run…"; return; }
            t.Dispose();
            reported = true;
            if (st.Status != "done")
            {
                // The failure's why and fix lines are shown only when the host returns them.
                var (err, why, fix) = host.AiFailure(jobFolder);
                Say($"The run ended {st.Status}: {err}" + (why != null ? "\n" + why : "") + (fix != null ? "\n" + fix : ""));
                // Go is offered again so the same plan can be rerun.
                go.Enabled = ready;
                status.Text = "The run did not finish.";
                return;
            }
            host.AiOpenPost(jobFolder);
            AnswerFromRun();
        };
        t.Start();
    }

    void AnswerFromRun()
    {
        object summary = null;
        // If summary.json is missing or unreadable, summary stays null and the AI is still asked.
        try { summary = JsonDocument.Parse(File.ReadAllText(Path.Combine(jobFolder, "results", "summary.json"))).RootElement.Clone(); } catch { }
        busy = true;
        status.Text = "The run is done: the AI reads its numbers…";
        // The final answer is shown but not added to said.
        Ask(new { task = "study_answer", conversation = said, plan, summary },
            a => { busy = false; Say("Your answer: " + (AiStudy.S(a, "text") ?? "")); status.Text = "Done. The results are open in 6 Post-processing."; },
            why => { busy = false; status.Text = "The answer did not come: " + why; });
    }
}
