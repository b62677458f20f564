namespace Calsavel.Shell;

using System.ComponentModel;
using System.Text.Json;

/// <summary>
/// The CFD Tutor: a conversation in a panel, beside the model. Ask "how do I…", get the
/// steps and a button to each place. Only the question and the study's set-up are sent,
/// nothing of the CAD model.
/// </summary>
public sealed class TutorWindow : PanelForm
{
    readonly Func<IPartModel> part;
    readonly Action<int> command;
    readonly TextBox question;
    readonly Button ask;
    readonly Label status;
    readonly FlowLayoutPanel answer;
    Action? stop;
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    [Browsable(false)]
    internal bool Answering { get; set; }
    readonly ListBox hits;           // keystroke suggestions; Down/Up/Enter works them
    readonly Label foot;

    // the finder: keystroke suggestions for the typed words
    List<Finder.Cmd> found = new();

    public const string Title = "Tutor";

    /// <summary>
    /// This is the latest Tutor window opened, set at the end of the constructor.
    /// </summary>
    public static TutorWindow? Current { get; private set; }

    public string StatusText => status.Text;
    public TextBox QuestionBox => question;
    public Button AskButton => ask;
    public bool CanAsk => ask.Enabled;
    public SoloAiReach.Watch? Reach { get; private set; }
    /// <summary>
    /// This also includes the step labels, the note, the action buttons and the attribution link.
    /// </summary>
    public IReadOnlyList<string> AnswerTexts => answer.Controls.Cast<Control>().Select(c => c.Text).ToList();
    public IReadOnlyList<string> HitTitles => found.Select(c => c.Title).ToList();
    public string FootText => foot.Text;

    public void OpenHit(int i) => Go(i);

    // The consent text: what leaves this PC, including the job checks.
    public const string ConsentText =
        "The CFD Tutor sends to the Calsavel service, and from there to the AI (Claude by Anthropic):\n\n" +
        "•  your question;\n" +
        "•  the open study as Calsavel's study tree shows it: its name, the names of its bodies and boundaries, and its settings;\n" +
        "•  the units you work in, and which Calsavel features your licence includes.\n\n" +
        "The STEP file, the part's shape and pictures of it are not sent.\n\n" +
        "With the AI on, Calsavel also checks every run with it: once as the run starts, and again when its result opens in 6 Post-processing. " +
        "For these checks it sends the study as the tree shows it (the names in it, such as the study, its bodies and boundaries, and their settings), the units, Calsavel's own check notes and the run's result numbers. " +
        "No CAD geometry and no pictures are sent for the checks. You can switch the checks off in Settings › AI Checks.\n\n" +
        "Without this, the Tutor cannot answer; everything else in Calsavel works as before.";

    // Under every answer: where it came from, with a link to switch the Tutor off.
    public const string AnsweredBy =
        "Answered by Claude (Anthropic) from your question and the study's set-up; your CAD model never leaves your PC · ";
    public const string NoAnswer =
        "No answer came back for this question. Ask it in other words (\"Where do I set the inlet speed?\"), " +
        "or open the step: every field there has an ⓘ that explains it.";
    readonly Action? openSettings;

    public TutorWindow(Func<IPartModel> part, Action<int> command, Action? openSettings = null)
    {
        this.part = part;
        this.command = command;
        this.openSettings = openSettings;
        Text = "Calsavel CFD: Tutor";
        Font = new Font("Segoe UI", 9f);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(12);
        ShowInTaskbar = false;
        Ui.AsPanel(this, Title);

        var stack = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Dock = DockStyle.Fill };
        stack.Controls.Add(new Label
        {
            AutoSize = true,
            MaximumSize = new Size(Ui.Px(460), 0),
            UseMnemonic = false,
            Text = "Ask how to do something in Calsavel, in your own words. The Tutor answers with " +
                   "the steps and the windows to open.",
        });
        stack.Controls.Add(question = new TextBox
        {
            Multiline = true, Height = Ui.Px(64), Width = Ui.Px(460),
            AccessibleName = "Your question", ScrollBars = ScrollBars.Vertical,
        });
        stack.Controls.Add(status = new Label
        {
            AutoSize = true, MaximumSize = new Size(Ui.Px(460), 0), UseMnemonic = false,
            Margin = new Padding(3, 4, 3, 4),
        });
        // The suggestions, then the note under the box. Down drops into the list;
        // Enter (or a click) opens the suggestion.
        stack.Controls.Add(hits = new ListBox
        {
            Width = Ui.Px(460), IntegralHeight = true, Visible = false,
            AccessibleName = "Calsavel's commands for these words",
        });
        stack.Controls.Add(foot = new Label
        {
            AutoSize = true, MaximumSize = new Size(Ui.Px(460), 0), UseMnemonic = false,
            ForeColor = System.Drawing.Color.DimGray,
        });
        found = new List<Finder.Cmd>();
        var row = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill };
        row.Controls.Add(ask = new Button { Text = "Ask", AutoSize = true, MinimumSize = new Size(80, 0) });
        stack.Controls.Add(row);
        stack.Controls.Add(answer = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true,
        });
        Controls.Add(stack);
        // Enter is handled in the question box's KeyDown, where it asks or opens a suggestion, not
        // by a default button.
        AcceptButton = null;
        ask.Click += (s, e) =>
        {
            // Free: the Tutor's AI answers are not there. AI help off: open Settings to
            // switch it on, or say where to do that.
            if (SoloPlan.IsFree)
            {
                status.Text = "The Tutor's AI answers are in the full version. Without them, type what you want to do: Calsavel lists its commands for those words.";
                return;
            }
            // Only on a paid plan with sending allowed. When nothing may be sent, the button is
            // already disabled.
            if (AiOff && SoloWindows.SendJobs)
            {
                if (openSettings != null)
                {
                    openSettings();
                    // Settings may have changed AiHelp, so the button text and the finder's mode
                    // are worked out again.
                    SetAskText();            // back from Settings, the button may say Ask now
                    Search();
                    return;
                }
                status.Text = "The AI is switched off in Settings: switch \"CFD Tutor answers your questions\" on there to ask.";
                return;
            }
            Ask();
        };
        SetAskText();

        // The keystroke finder.
        question.TextChanged += (s, e) => Search();
        question.KeyDown += (s, e) =>
        {
            // Shift+Enter adds a line break by hand; every other Enter is taken over below.
            if (e.KeyCode == Keys.Enter && e.Shift) { e.Handled = e.SuppressKeyPress = true; question.SelectedText = Environment.NewLine; return; }
            if (e.KeyCode == Keys.Down && hits.Visible && hits.Items.Count > 0) { hits.Focus(); hits.SelectedIndex = 0; e.Handled = e.SuppressKeyPress = true; return; }
            if (e.KeyCode == Keys.Enter && !e.Shift)
            {
                e.Handled = e.SuppressKeyPress = true;
                // Offline, Enter opens the top suggestion; with none it does nothing.
                if (Offline) { if (found.Count > 0) Go(0); }       // the top suggestion
                else Ask();
            }
        };
        hits.KeyDown += (s, e) =>
        {
            if (e.KeyCode == Keys.Enter && hits.SelectedIndex >= 0) { e.Handled = e.SuppressKeyPress = true; Go(hits.SelectedIndex); return; }
            // Up leaves the list only from its first item, or when nothing is selected; elsewhere
            // Up moves within the list.
            if (e.KeyCode == Keys.Up && hits.SelectedIndex <= 0) { question.Focus(); e.Handled = true; }   // back to typing
        };
        hits.MouseClick += (s, e) => { int i = hits.IndexFromPoint(e.Location); if (i >= 0) Go(i); };

        // Nothing may be sent from this copy: the Tutor cannot be asked.
        if (!SoloWindows.SendJobs)
        {
            ask.Enabled = false;
            status.Text = "This copy of Calsavel CFD sends nothing from this PC, so the Tutor cannot be asked here.";
        }
        else if (!(AiOff && !SoloPlan.IsFree))      // off by settings on a paid plan: the button goes to Settings instead
        {
            Reach = SoloAiReach.Guard(this, stack, 1, new[] { ask });
        }
        Current = this;
        FormClosed += (s, e) =>
        {
            // An exception while stopping the request is swallowed so the close always finishes.
            try { stop?.Invoke(); } catch { }
            // Current is cleared only if no newer Tutor window has replaced it.
            if (ReferenceEquals(Current, this)) Current = null;
        };
    }

    // the finder: the commands matching the typed words, while the AI cannot answer
    void Search()
    {
        string q = question.Text.Trim();
        // The finder is used only while offline and for non-blank text, with at most 5 matches.
        found = Offline && q.Length > 0 ? Finder.Search(q, 5) : new List<Finder.Cmd>();
        hits.BeginUpdate();
        hits.Items.Clear();
        foreach (var c in found) hits.Items.Add(c.Title + "  ·  " + c.Where);
        hits.EndUpdate();
        hits.Visible = found.Count > 0;
        bool free = SoloWindows.SendJobs && SoloPlan.IsFree;
        string mode = !SoloWindows.SendJobs ? "The Tutor cannot be asked from this PC"
                    : free ? "Without the AI" : "The AI is off";
        // A non-null Finder.Never(q) replaces the usual foot text.
        foot.Text = !(Offline && q.Length > 0)
            ? ""
            : Finder.Never(q) ?? (found.Count > 0
                ? mode + ": Calsavel's commands for these words (Enter opens the first)"
                : mode + (SoloWindows.SendJobs && !free ? " (Settings)" : "") + ": no command matches these words.");
    }

    // opens a suggestion's window, found by its title in the finder's index
    void Go(int i)
    {
        if (i < 0 || i >= found.Count) return;
        string cap = found[i].Title;
        // The window is found again by title in SoloFinder.Index(), and command gets that list's
        // position, not the suggestion's. If no title matches, nothing opens, but the line below
        // is still logged.
        int win = SoloFinder.Index().FindIndex(c => c.Title == cap);
        Log.Write("finder: \"" + question.Text.Trim() + "\" → " + cap);   // typed words + what ⏎ opened
        if (win >= 0) command(win);
    }

    // 6 Post-processing's "Explain these results": the question box gets the text and the
    // Tutor answers it, the same way as the question box.
    public void AskFromExplore(string q)
    {
        question.Text = q ?? "";
        Ask();
    }

    // Without the AI, the offline finder above is all there is.
    static bool Offline => !SoloWindows.SendJobs || UserSettings.Load().AiHelp == "no" || SoloPlan.IsFree;
    /// <summary>
    /// Settings are loaded on every read, so changes made in Settings count at once.
    /// </summary>
    static bool AiOff => UserSettings.Load().AiHelp == "no";
    void SetAskText()
    {
        // A free plan always shows "Ask", even with AiHelp "no", so the click can explain the full
        // version.
        bool off = AiOff && !SoloPlan.IsFree;
        ask.Text = off ? "Switch on the AI…" : "Ask";
        ask.AccessibleDescription = off
            ? "The CFD Tutor's answers are off: switch them on in Settings"
            : "Ask the CFD Tutor (Enter)";
    }

    void Ask()
    {
        if (Answering) return;
        string q = question.Text.Trim();
        if (q.Length == 0) { status.Text = "Type your question first."; return; }
        // No message here: the constructor already disabled Ask and said why.
        if (!SoloWindows.SendJobs) return;            // nothing may be sent = no service to ask
        if (SoloPlan.IsFree) { status.Text = "The Tutor's AI answers are in the full version. Without them, type what you want to do: Calsavel lists its commands for those words."; return; }
        var p = part();
        var s = UserSettings.Load();
        if (s.AiHelp == "no") { status.Text = "The AI is switched off in Settings: switch \"CFD Tutor answers your questions\" on there to ask."; return; }
        // first use: the consent — what it sends
        if (s.AiTutor != "yes")
        {
            // Declining records nothing, so the consent is shown again on the next ask.
            if (!Ui.Choice("CFD Tutor", ConsentText, primary: "Agree and ask", secondary: "Not now")) { status.Text = "Nothing was sent. Ask again when you want the Tutor to answer."; return; }
            // The answer is saved before anything is sent, so the question is asked only once.
            s.AiTutor = "yes";
            SoloAiConsent.Yes(s);          // the shared record, so a later check isn't asked again
            s.Save();
        }
        answer.Controls.Clear();
        // Ask stays disabled until ShowAnswer or the failed callback enables it again.
        ask.Enabled = false;
        status.Text = "Asking the Tutor…";
        Answering = true;
        // BeginInvoke hands both callbacks to this window's own thread, whichever thread calls
        // back. The returned stop is kept so that closing the window can call it.
        stop = SoloAi.AskTutor(p, q,
            done: obj => BeginInvoke(new Action(() => ShowAnswer(obj))),
            failed: why => BeginInvoke(new Action(() => { Answering = false; status.Text = why; ask.Enabled = true; })));
    }

    // Builds the answer's panels from the decoded JSON and puts the place-buttons in it.
    public void ShowAnswer(JsonElement a)
    {
        Answering = false;
        // Ask is enabled again only if this copy may send.
        ask.Enabled = SoloWindows.SendJobs;
        status.Text = "";
        answer.Controls.Clear();
        if (a.TryGetProperty("steps", out var steps) && steps.ValueKind == JsonValueKind.Array)
        {
            int i = 0;
            foreach (var st in steps.EnumerateArray())
            {
                // A step may be a bare string, an object with "text", or anything else, which is
                // shown as its raw JSON.
                string text = st.ValueKind == JsonValueKind.String ? st.GetString()! : st.ValueKind == JsonValueKind.Object && st.TryGetProperty("text", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString()! : st.ToString();
                answer.Controls.Add(new Label
                {
                    AutoSize = true, MaximumSize = new Size(Ui.Px(460), 0), UseMnemonic = false,
                    Text = ++i + ". " + text, Margin = new Padding(0, 2, 0, 2),
                });
            }
        }
        if (a.TryGetProperty("note", out var note) && note.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(note.GetString()))
            answer.Controls.Add(new Label
            {
                AutoSize = true, MaximumSize = new Size(Ui.Px(460), 0), UseMnemonic = false,
                ForeColor = Color.DimGray, Text = note.GetString()!,
            });
        if (a.TryGetProperty("actions", out var acts) && acts.ValueKind == JsonValueKind.Array)
            foreach (var act in acts.EnumerateArray())
            {
                int win = -1;
                string? id = act.TryGetProperty("id", out var aid) ? aid.GetString() : null;
                // An action id has the form "c" plus an index into SoloAi.TutorCommands, so "c3"
                // opens command 3. Ids in any other form, and indexes outside that list, give no
                // button.
                if (id != null && id.StartsWith("c") && int.TryParse(id.AsSpan(1), out win)
                    && win >= 0 && win < SoloAi.TutorCommands.Length)
                {
                    string label = act.TryGetProperty("label", out var l) && l.ValueKind == JsonValueKind.String
                        ? l.GetString()! : SoloAi.TutorCommands[win].Item1;
                    var b = new Button
                    {
                        Text = label + " ›", AutoSize = true, UseMnemonic = false,
                        AccessibleName = label, Margin = new Padding(0, 4, 0, 0),
                    };
                    // win is declared inside the loop, so each button keeps its own index.
                    b.Click += (s, e) => command(win);
                    answer.Controls.Add(b);
                }
            }
        // Reached when there were no steps, no non-blank note and no valid action.
        if (answer.Controls.Count == 0)
            // nothing usable came back: say so in a warm colour rather than leave it blank
            answer.Controls.Add(new Label
            {
                AutoSize = true, MaximumSize = new Size(Ui.Px(460), 0), UseMnemonic = false,
                ForeColor = Color.FromArgb(0xB2, 0x6A, 0x00), Text = NoAnswer,
            });
        var where = new LinkLabel
        {
            AutoSize = true, UseMnemonic = false, MaximumSize = new Size(Ui.Px(460), 0),
            ForeColor = Color.DimGray, Margin = new Padding(0, 6, 0, 0),
            Text = AnsweredBy + "Turn off in Settings",
        };
        where.Links.Clear();
        where.Links.Add(AnsweredBy.Length, "Turn off in Settings".Length);
        where.LinkClicked += (s, e) =>
        {
            if (openSettings != null) { openSettings(); SetAskText(); }
            else status.Text = "Settings › \"CFD Tutor answers your questions\" switches the Tutor off.";
        };
        answer.Controls.Add(where);
    }
}
