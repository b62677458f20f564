/*
 * Handles the main window's commands: opening a STEP file or an example, closing the part, and
 * rebuilding the tree, the step bar, the up picker and the bottom panel from the part's state. An
 * open runs through OpenPartAsync into ApplyPart. ApplyPart subscribes handlers to the part's
 * events; these move to the UI thread and call Refresh2, which rebuilds Steps and Rows, refills
 * the tree and picks the step to show. ClosePart and ShowProblem reset the same fields and remove
 * the handlers through Detach. The one-second queue tick calls ShowLiveRun while a part is open,
 * and BandClick closes the open band windows before it opens another. Tree rows are owner-drawn,
 * with text fitted and shortened per row and icons drawn in code.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Calsavel.Geo;

namespace Calsavel.Shell;

public sealed partial class ShellForm
{
    /// <summary>
    /// The amber used for the up panel's confirm link: its link colour, visited colour and text
    /// colour.
    /// </summary>
    internal static readonly Color UpWarn = Color.FromArgb(255, 193, 77);
    /// <summary>
    /// The six axes in the order of the up list. FillUp and ChooseUp convert between the combo's
    /// index and this array, so both depend on this order.
    /// </summary>
    private static readonly string[] UpAxes = ["+X", "-X", "+Y", "-Y", "+Z", "-Z"];
    /// <summary>
    /// One tooltip per step button, indexed by step number minus one. ShowLiveRun puts index 4 back
    /// on the run button once a run is no longer shown.
    /// </summary>
    public static readonly string[] StepTips =
    [
        "Where is the fluid (Calsavel builds it around the part, or you modelled it as a separate body) and each body's role: solid body, fluid region or excluded. Plus the part check.",
        "A list of every body and face group: click a row and it lights up in the 3D view; set its type, value and direction. Solid bodies are walls unless you pick faces that differ.",
        "The fluid (air, water or custom) and the turbulence model (suggested from the Reynolds number).",
        "Mesh fineness Draft · Standard · Fine with live cells, minutes and memory; Generate mesh and see it on the part.",
        "Quick look (about a minute: checks the set-up) or the full run. Every run starts steady; the run window offers transient when the flow doesn't settle.",
        "The answer in words beside the 3D view; cuts, streamlines and colours from the toolbar over it; ＋ Save this view; then Report › makes the PDF, Word or PowerPoint.",
    ];
    internal static readonly string[] IconNames = ["done", "sug", "warn", "bad", "todo", "later", "add", "study", "part", "body", "notice", "run"];
    /// <summary>
    /// Cache of MarkBitmap images, keyed by icon key and pixel size. MarkBitmap locks the
    /// dictionary itself, and entries are never removed.
    /// </summary>
    private static readonly Dictionary<(string, int), Bitmap> marks = [];

    /// <summary>
    /// Under the free plan, marks the AI study and Tutor buttons as full-version only and sets the
    /// reason as their accessible description. Otherwise it clears the description. It runs at
    /// construction, on each activation and when the mouse enters either button, so a plan picked
    /// meanwhile shows up.
    /// </summary>
    private void FreeBand()
    {
        var free = SoloPlan.IsFree;
        foreach (var (button, why) in new (RibbonButton?, string)[]
        {
            (aiBtn, "AI study is in the full version. Without it, set up the study by hand in the six steps, run it, and read the results and the verdict."),
            (tutorBtn, "The Tutor's AI answers are in the full version. Without them, type what you want to do: Calsavel lists its commands for those words.")
        })
        {
            // A button that is still null when this runs is skipped.
            if (button == null) continue;
            button.FullOnly = free;
            button.AccessibleDescription = free ? why : null;
        }
    }

    /// <summary>
    /// Shows the buttons folded under Help or Results as menu items. Each item fires its button and
    /// copies the button's enabled state, tooltip and accessible name.
    /// </summary>
    private void ShowFoldMenu(RibbonButton fold, RibbonButton[] items)
    {
        var menu = new ContextMenuStrip();
        foreach (var b in items)
        {
            var item = menu.Items.Add(b.OneLine, null, (_, _) => b.Fire());
            item.Enabled = b.Enabled;
            item.ToolTipText = outTips.GetToolTip(b);
            item.AccessibleName = b.AccessibleName;
        }
        // LastMenu records the item texts, with disabled items marked "(greyed)", so a test can
        // read what the menu offered.
        LastMenu = menu.Items.Cast<ToolStripItem>().Select(i => i.Text + (i.Enabled ? "" : " (greyed)")).ToList();
        // With a test menu hook set or no screen, the menu is handed to Ui.Menu and never shown.
        if (Ui.TestMenu != null || Ui.NoScreen) { Ui.Menu(menu); return; }
        // The menu is disposed on a later message after it has closed, not inside its own Closed
        // event.
        menu.Closed += (_, _) => BeginInvoke(menu.Dispose);
        menu.Show(fold, new Point(0, fold.Height));
    }

    /// <summary>
    /// Sizes the bottom panel to its content: padding, title, status, the taller of the wrapped
    /// step text and the action column, six logical pixels, and the opened line when it shows. The
    /// height stays between 96 logical pixels and 40% of the client height. For example, a client
    /// 700 pixels high allows at most 280.
    /// </summary>
    private void FitBottom()
    {
        // The text can't be measured until layout has given the label a width.
        if (stepText.Width <= 0) return;
        var textHeight = TextRenderer.MeasureText(stepText.Text ?? "", stepText.Font, new Size(stepText.Width, int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height;
        // The action column counts only when the current hint has a fix button or a Why link.
        var actsHeight = bottomNow != null && (bottomNow.FixText != null || bottomNow.Why != null) ? stepActs.GetPreferredSize(Size.Empty).Height : 0;
        var want = bottom.Padding.Vertical + stepTitle.Height + status.Height + Math.Max(textHeight, actsHeight) + this.LogicalToDeviceUnits(6) + (OpenedNote != null ? openedLine.Height : 0);
        var height = Math.Max(this.LogicalToDeviceUnits(96), Math.Min(want, (int)(ClientSize.Height * 0.4)));
        // A difference of one pixel or less is ignored, so rounding alone never triggers another
        // layout.
        if (Math.Abs(bottom.Height - height) > 1) bottom.Height = height;
    }

    /// <summary>
    /// The geometry client. It is created on first read from the python and server paths that
    /// Locate finds, falling back to "python.exe" and "server.py". Setting a new client disposes
    /// the previous one.
    /// </summary>
    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public GeoClient Geo
    {
        get
        {
            if (geo == null)
            {
                var (python, server) = GeoClient.Locate(null);
                geo = new GeoClient(python ?? "python.exe", server ?? "server.py", SoloPaths.GeometryLog);
            }
            return geo;
        }
        set
        {
            geo?.Dispose();
            geo = value;
        }
    }

    /// <summary>
    /// Opens an example by key. The example is copied, the copy is opened as the part, and the
    /// example's study is applied only when the copy has no study and no existing project. A copy
    /// the user has already worked on therefore opens as it was left.
    /// </summary>
    public async Task OpenExampleAsync(string key)
    {
        var x = SoloExamples.List().FirstOrDefault(e => e.Key == key);
        // An unknown key writes the missing line to the log and the status, and opens nothing.
        if (x == null)
        {
            var missing = SoloExamples.MissingLine(key);
            Log.Write("examples: " + missing);
            SetStatus(missing);
            return;
        }
        (string, JsonObject, bool) copy;
        try
        {
            // Copy returns the copied file's path, the study as JSON and a flag. Only the path and
            // the study are used here.
            copy = SoloExamples.Copy(x);
        }
        catch (Exception ex)
        {
            Log.Write("examples: " + ex.Message);
            SetStatus(ex.Message);
            return;
        }
        await OpenPartAsync(copy.Item1);
        var m = Part;
        // Stops here if the open failed, if closing the old part was refused, or if a different
        // part ended up open. The paths are compared as full paths, ignoring case.
        if (m == null || !string.Equals(Path.GetFullPath(m.Path), Path.GetFullPath(copy.Item1), StringComparison.OrdinalIgnoreCase)) return;
        if (Studies.HasAny(m.Doc) || (SoloProject.Of(m)?.Existing ?? false))
        {
            SetStatus("Example " + x.Name + ": your copy, as you left it." + (x.Note != null ? " " + x.Note : ""));
            return;
        }
        // The study is applied without cancellation. Its problems come back as a list, and only
        // the first one reaches the status line.
        var problems = await StudyIO.ApplyAsync(m, copy.Item2, default);
        // ExampleName runs on the document whether or not applying reported problems.
        SoloOneSource.ExampleName(m.Doc);
        if (problems.Count > 0)
        {
            Log.Write("examples: " + key + ": " + string.Join("; ", problems));
            SetStatus("Example " + x.Name + ": " + problems[0]);
        }
        else
        {
            SetStatus("Example " + x.Name + ": your own copy, set up." + (x.Note != null ? " " + x.Note : ""));
        }
        // Refresh2 runs last so the tree and the steps show the study that was just applied.
        Refresh2();
    }

    /// <summary>
    /// Asks for a STEP file; a cancelled dialog opens nothing.
    /// </summary>
    private async Task OpenWithDialogAsync()
    {
        using var dlg = new OpenFileDialog();
        dlg.Filter = "STEP files (*.step;*.stp)|*.step;*.stp|All files (*.*)|*.*";
        dlg.Title = "Open a STEP file";
        if (Ui.Modal(dlg, this) != DialogResult.OK) return;
        await OpenPartAsync(dlg.FileName);
    }

    /// <summary>
    /// Opens a STEP file as the part. With <paramref name="closeFirst"/> the open part closes first
    /// (its windows, its project saved; the variant path has closed them already). The file is
    /// checked, the card shows the reading, the part's project is attached, and the part is shown
    /// with what the project brought back. An unreadable file leaves its reason on the card.
    /// </summary>
    public async Task OpenPartAsync(string path, CancellationToken ct = default, bool closeFirst = true)
    {
        var name = Path.GetFileName(path);
        // If closing the current part is refused (a window kept open, or Cancel at the running-job
        // question), that part stays and the new file is not read.
        if (closeFirst && Part != null && !ClosePart()) return;
        // StepFileCheck can reject the file before any reading starts; the geometry server never
        // sees it then.
        if (StepFileCheck.Problem(path) is { } problem)
        {
            Log.Write("open: " + problem);
            ShowOpenProblem(path, problem);
            return;
        }
        // openName identifies this open: a progress report repaints the card only while no part is
        // open and the name still matches.
        openName = name;
        // openClock times the read here. Wire's PartShown handler stops it later and takes the
        // second figure of LastOpenSeconds.
        openClock.Restart();
        ShowReading(name, null);
        SetStatus("Reading " + name + "…");
        // Created on the UI thread, so its reports come back here.
        var progress = new Progress<GeoProgress>(p => { if (Part == null && openName == name) ShowReading(name, p.ToString()); });
        ProjectOpen open;
        try
        {
            // A GeoProblem, a cancellation and any other exception each lead to their own card
            // below, and each stops the clock.
            open = await SoloProject.OpenAsync(Geo, path, progress, ct);
        }
        catch (GeoProblem x)
        {
            openClock.Stop();
            Log.Write("open: " + name + ": " + x.Code + " " + x.Message);
            ShowOpenProblem(path, x.Message);
            return;
        }
        catch (OperationCanceledException)
        {
            openClock.Stop();
            // A cancelled open goes back to the start card instead of a problem card.
            ShowStartCard();
            SetStatus("Opening " + name + " was cancelled.");
            return;
        }
        catch (Exception x)
        {
            openClock.Stop();
            Log.Write("open: " + name + ": " + x);
            // Unlike ShowOpenProblem, this problem card leaves out the advice to export the file
            // again.
            ShowProblem(path, "We could not open " + name + ": " + x.Message, false);
            return;
        }
        // The first figure is the read time. The second stays zero until the view reports the part
        // as shown.
        LastOpenSeconds = (openClock.Elapsed.TotalSeconds, 0);
        OpenTimed("read", openClock.Elapsed.TotalSeconds);
        var part = open.Part!;
        // ApplyPart clears OpenedNote, so the note is set after it.
        ApplyPart(part);
        var sentences = open.Sentences.ToList();
        // The cloud note is told once per file in a session.
        SyncedNoteShown = syncedTold.Add(part.Path) ? StepFileCheck.SyncedNote(part.Path) : null;
        // syncedTold compares paths ignoring case, so the same file under a different casing
        // counts as already told.
        if (SyncedNoteShown != null) sentences.Add(SyncedNoteShown);
        ProjectSentences = sentences;
        foreach (var s in ProjectSentences) Log.Write("project: " + s);
        OpenedNote = open.Existing ? PartClosing.OpenedLine(part, open.SavedUtc) : null;   // a new project brought nothing back
        ShowOpenedNote();
        // Runs of this machine left in the results folder and not in the project are listed again.
        try { RunsFoundAgain = SoloWindows.FindRunsAgain(part); }
        catch (Exception x) { Log.Write("open: runs found again: " + x.Message); }
        // ShowProjectSentences runs after Refresh2 because Refresh2's step selection rewrites the
        // bottom panel's text.
        Refresh2();
        if (ProjectSentences.Count > 0) ShowProjectSentences();
    }

    /// <summary>The project panel's own "opened from an example" sentence while it is shown.</summary>
    internal string? SyncedNoteShown { get; private set; }

    /// <summary>The "opened project" line of the bottom step panel (non-null exactly while it is shown).</summary>
    internal string? OpenedNote { get; private set; }

    /// <summary>Shows an opened part: its handlers, the tree, the steps and the 3D view.</summary>
    public void ApplyPart(StepPartModel m)
    {
        OpenedNote = null;          // a fresh open: the previous part's project notice does not carry over
        // The previous part's handlers are removed first, so its events no longer reach this
        // window.
        Detach(Part);
        Part = m;
        LastProblem = null;
        // Only the document's app-status subscription is guarded, and a failure there is just
        // logged. The part event subscriptions below are not guarded.
        try { m.Doc.App.StatusChanged += OnAppStatus; } catch (Exception x) { Log.Write("status: " + x.Message); }
        Part.AttributesChanged += OnPartChanged;
        Part.TagsChanged += OnPartChanged;
        Part.VisibilityChanged += OnPartChanged;
        // VisibilityChanged has two handlers: the general refresh and the per-body update of the
        // viewer.
        Part.VisibilityChanged += OnVisibilityChanged;
        Part.SelectionChanged += OnSelectionChanged;
        Part.PendingPickChanged += OnPickChanged;
        Part.UpChanged += OnPartChanged;
        Part.BodiesChanged += OnBodiesChanged;
        Text = $"{m.DisplayName} · Calsavel CFD";
        emptyPanel.Visible = false;
        Refresh2();
        var shown = m.ShownBodies.Count();
        // The status counts the shown bodies and sums the part's read timings, for example "2
        // bodies, read in 3.4 s", followed by any notice.
        SetStatus($"{m.DisplayName}: {shown} {(shown == 1 ? "body" : "bodies")}, {ReadIn(m.Part.Timings.Values.Sum())}" + StatusNotice(m));
        // The part is loaded into the view only once the window has a handle and is visible.
        // Otherwise OnShown loads it later.
        if (IsHandleCreated && Visible) EnsureViewer()?.LoadPartAsync(m);
    }

    /// <summary>The part's notices, appended to its status line.</summary>
    private static string StatusNotice(StepPartModel m) =>
        m.Notices.Count == 0 ? "" :
        m.Bodies.Count(b => b.LeftOut) is var n and > 0 ? $" · {n} {(n == 1 ? "surface" : "surfaces")} left out (see 1 Geometry)" :
        " · a note on the part (see 1 Geometry)";

    /// <summary>An unreadable file: the message stays, no part is open.</summary>
    public void ShowOpenProblem(string path, string text) => ShowProblem(path, text);

    /// <summary>
    /// Puts the window into the no-part state with a reason. It clears every part field, shows the
    /// problem card over the view and writes the reason in red in the bottom panel. exportHint adds
    /// the advice to open another file or export this one again.
    /// </summary>
    private void ShowProblem(string path, string text, bool exportHint = true)
    {
        LastProblem = text;
        ProjectSentences = [];
        RunsFoundAgain = 0;
        // Detach runs while Part still holds the old part, so that part's events stop before the
        // field is cleared.
        Detach(Part);
        OpenedNote = null;
        ShowOpenedNote();
        Part = null;
        State = null;
        Rows = [];
        Steps = [];
        tree.Nodes.Clear();
        Text = "Calsavel CFD";
        emptyPanel.Visible = true;
        emptyPanel.BringToFront();
        viewer?.SetShown(false);
        card.Set(StartCard.Mode.Problem,
            "We could not open " + Path.GetFileName(path),
            text + (exportHint ? " Open another STEP file, or export this one again from your CAD." : ""),
            true);
        stepTitle.Text = Path.GetFileName(path) + " could not be read · no part open";
        HideActs();
        stepText.Text = text;
        stepText.ForeColor = System.Drawing.Color.FromArgb(198, 40, 40);
        SetStatus(text);
        // With no part, the step buttons disable and the up list empties; then the bottom panel
        // refits to the reason's length.
        UpdateStepButtons();
        FillUp();
        FitBottom();
    }

    /// <summary>The bottom panel's title and text, for tests.</summary>
    internal (string, string) BottomPanel => (stepTitle.Text, stepText.Text);

    /// <summary>A panel's own close key while a part is open: the part closes.</summary>
    private void OnPanelCloseKey(Form panel)
    {
        // Closing runs on a later message when a handle exists, so it doesn't run inside the
        // panel's own key handling.
        if (IsDisposed || Part == null) return;
        if (IsHandleCreated) BeginInvoke(() => ClosePart()); else ClosePart();
    }

    /// <summary>Closes the open part (Ctrl+W): its windows through their Save prompt, the
    /// project saved, the window back to "Open a STEP file…".</summary>
    public bool ClosePart() => ClosePart(false);

    /// <summary>Closes the open part; <paramref name="asked"/> = a running job was confirmed already.</summary>
    public bool ClosePart(bool asked)
    {
        // Returning true with no part lets callers such as OpenPartAsync go on.
        if (Part == null)
        {
            SetStatus("No part open");
            return true;
        }
        var m = Part;
        // LiveJobs lists this part's meshes and runs that are still going; the question is skipped
        // when the caller has already asked.
        var jobs = PartClosing.LiveJobs(m);
        var live = jobs.Count > 0;
        var stop = false;
        if (live && !asked)
        {
            // A single running simulation gets a short sentence. Any other mix of jobs joins each
            // job's own line.
            var what = jobs.Count == 1 && !jobs[0].Mesh && jobs[0].Status == "running"
                ? "A simulation is running for " + m.DisplayName + "."
                : string.Join(" ", jobs.Select(PartClosing.JobLine));
            // Ask3 returns 0 for keep running, 1 for stop and close, and 2 for Cancel, which keeps
            // the part open.
            var answer = Ui.Ask3("close part", what + " Close the part and let it go on (what it makes is there when you open the file again), stop it and close, or stay?",
                "Close, keep it running", "Stop the run and close", "Cancel", this);
            if (answer == 2)
            {
                SetStatus(m.DisplayName + " stays open.");
                return false;
            }
            stop = answer == 1;
        }
        // A pending pick in the view is cancelled before any window closes.
        m.CancelPick();
        // Each part window closes through its own Save prompt. One that stays open stops the close
        // before any job is told to stop and before the project is saved.
        if (!ClosePartWindows(m, live)) return false;
        string? jobLine = null;
        var file = Path.GetFileName(m.Path);
        if (stop)
        {
            foreach (var job in jobs)
            {
                try
                {
                    // A stop request is a file in the job's folder: "stop" for a running job,
                    // "cancel" for one not yet running. It holds the machine name and the UTC
                    // time, and a failed write is only logged.
                    Disk.WriteAllText(Path.Combine(job.Folder, job.Status == "running" ? "stop" : "cancel"), $"requested by {Environment.MachineName} at {DateTime.UtcNow:u}\n");
                }
                catch (Exception x)
                {
                    Log.Write("close part: stop: " + x.Message);
                }
            }
            jobLine = jobs.All(j => j.Mesh) ? " Its mesh was asked to stop." : " Its run was asked to stop; what it has is listed again when you open " + file + ".";
        }
        else if (live)
        {
            // Without a stop, a live job keeps going, and the status says where its mesh or
            // results show up on the next open.
            jobLine = jobs.All(j => j.Mesh) ? " Its mesh goes on; it is the study's mesh when you open " + file + " again." : " Its run goes on; its results are listed again when you open " + file + ".";
        }
        // The kept line is read from the part before the save and before Detach.
        var kept = PartClosing.KeptLine(m);
        // A failed project save is logged and the close goes on.
        try { SoloProject.Save(m); }
        catch (Exception x) { Log.Write("project save on close part: " + x.Message); }
        Detach(m);
        Part = null;
        State = null;
        LastProblem = null;
        ProjectSentences = [];
        RunsFoundAgain = 0;
        Rows = [];
        Steps = [];
        // Marks, bold face rows, the previous and current row keys and the user's step choice are
        // reset, so a later part starts from its own next step.
        marked.Clear();
        faceMarks.Clear();
        selectedKeys = default;
        userChoseStep = false;
        selectedStep = 0;
        tree.Nodes.Clear();
        pickBar.Visible = false;
        Text = "Calsavel CFD";
        ShowStartCard();
        viewer?.SetShown(false);
        FillUp();
        OpenedNote = null;
        ShowOpenedNote();
        // ShowNoPart writes the no-part text; the "is closed" sentence is then put in front of it.
        ShowNoPart();
        var closed = m.DisplayName + " is closed." + (kept != null ? " " + kept : "");
        stepText.Text = closed + "\n" + stepText.Text;
        FitBottom();
        SetStatus("No part open · " + closed + jobLine);
        Log.Write("close part: " + m.Path);
        return true;
    }

    /// <summary>Closes every window of this part; a window that stays open keeps the part open.</summary>
    private bool ClosePartWindows(StepPartModel? m, bool liveRun)
    {
        // Only other forms that are not disposed, belong to this thread and are part windows
        // count. The list is copied because closing a form changes OpenForms.
        foreach (var f in Application.OpenForms.Cast<Form>().Where(f => !ReferenceEquals(f, this) && !f.IsDisposed && !f.InvokeRequired && PartsWindow(f)).ToList())
        {
            // While a job is live, the run status window is hidden rather than closed.
            if (liveRun && SoloBrand.Bare(f.Text ?? "").StartsWith("Run status", StringComparison.OrdinalIgnoreCase))
            {
                try { f.Hide(); } catch { }
                continue;
            }
            // Once the exit question has been answered, a mesh window that is still generating
            // closes without asking its own question.
            if (exitRunAnswered && f is MeshWindow mw && mw.Generating)
            {
                Log.Write("close: 4 Mesh closes without its own question: the closing question was answered");
                try { mw.SoloKeepAndClose(false); } // the keep was answered in the main window's question
                catch (Exception x) { Log.Write("close: 4 Mesh: " + x.Message); }
            }
            else
            {
                try { f.Close(); } catch (Exception x) { Log.Write("close part: " + f.Text + ": " + x.Message); }
            }
            if (!f.IsDisposed && f.Visible) // a Save prompt cancelled, or refused: the part stays open
            {
                SetStatus((m?.DisplayName ?? "The part") + " stays open: " + SoloBrand.Bare(f.Text) + " was kept open.");
                return false;
            }
        }
        return true;
    }

    /// <summary>A window of a part, for the part teardown: the tutor and Explore stay.</summary>
    private static bool PartsWindow(Form f) => f is not TutorWindow && !SoloBrand.Bare(f.Text ?? "").StartsWith("Explore", StringComparison.Ordinal);

    /// <summary>Drops the handlers a part gave this window.</summary>
    private void Detach(StepPartModel? m)
    {
        if (m == null) return;
        m.AttributesChanged -= OnPartChanged;
        m.TagsChanged -= OnPartChanged;
        m.VisibilityChanged -= OnPartChanged;
        m.VisibilityChanged -= OnVisibilityChanged;
        m.SelectionChanged -= OnSelectionChanged;
        m.PendingPickChanged -= OnPickChanged;
        m.UpChanged -= OnPartChanged;
        m.BodiesChanged -= OnBodiesChanged;
        // The app-status handler is removed last, with the same guard as its subscription in
        // ApplyPart.
        try { m.Doc.App.StatusChanged -= OnAppStatus; } catch (Exception x) { Log.Write("status: " + x.Message); }
    }

    private void ShowStartCard()
    {
        // The start card covers the view area. This method doesn't hide the viewer; its callers
        // do.
        card.Set(StartCard.Mode.Start, StartTitle, StartText, true);
        emptyPanel.Visible = true;
        emptyPanel.BringToFront();
    }

    /// <summary>The card while a STEP file is being read.</summary>
    private void ShowReading(string name, string? stage)
    {
        // stage is the latest progress text; null shows "Opening the file". The viewer is hidden
        // while reading.
        card.Set(StartCard.Mode.Reading, "Reading " + name + "…", stage ?? "Opening the file", false);
        emptyPanel.Visible = true;
        emptyPanel.BringToFront();
        viewer?.SetShown(false);
    }

    /// <summary>Test surface: the card's words and whether it shows.</summary>
    internal (string title, string text, bool shown) StartCardState =>
        (emptyTitle.Text, emptyText.Text, IsShownInParent(emptyPanel));

    private static bool IsShownInParent(Control c)
    {
        // Reads the control's own Visible flag through a non-public member of Windows Forms (Mono's
        // field is_visible). The Visible property would also be false while any parent is hidden.
        // If that member is missing, the ! throws.
        return (bool)typeof(Control).GetField("is_visible", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(c)!;
    }

    /// <summary>One button for everything about the part: open, an example, close.</summary>
    private void ShowPartMenu()
    {
        var menu = new ContextMenuStrip();
        // Open STEP… runs the same dialog path as the ribbon's Open button.
        menu.Items.Add("Open STEP…", null, async (_, _) => await OpenWithDialogAsync());
        foreach (var ex in SoloExamples.List())
        {
            var key = ex.Key; // closure per item
            var i = (ToolStripMenuItem)menu.Items.Add(SoloExamples.MenuText(ex), null, async (_, _) => await OpenExampleAsync(key));
            // Each example item's tip uses the example's title, or its name when there is no
            // title, plus its note.
            i.ToolTipText = "Opens your own copy of the example \"" + (ex.Title ?? ex.Name) + "\", set up and ready to mesh." + (ex.Note != null ? " " + ex.Note : "");
        }
        var close = (ToolStripMenuItem)menu.Items.Add("Close part", null, (_, _) => ClosePart());
        close.ShortcutKeyDisplayString = "Ctrl+W";
        close.Enabled = Part != null; // closes a part: nothing to close without one
        if (Part == null) close.ToolTipText = "No part is open";
        // As in ShowFoldMenu, LastMenu records what the menu offered, with disabled items marked.
        LastMenu = menu.Items.Cast<ToolStripItem>().Select(i => i.Text + (i.Enabled ? "" : " (greyed)")).ToList();
        if (Ui.TestMenu != null || Ui.NoScreen) { Ui.Menu(menu); return; } // the tests read/invoke it; never shown
        menu.Closed += (_, _) => BeginInvoke(menu.Dispose);
        menu.Show(partMenuBtn, new Point(0, partMenuBtn.Height));
    }

    /// <summary>Test surface: open the part menu.</summary>
    internal void ShowPartMenuForTest()
    {
        ShowPartMenu();
    }

    /// <summary>Test surface: a key through the window's key handling.</summary>
    internal void KeyForTest(Keys keyData)
    {
        OnKeyDown(new KeyEventArgs(keyData));
    }

    /// <summary>
    /// Resets the bottom panel to the no-part text and the status to "Ready", and disables the step
    /// buttons.
    /// </summary>
    private void ShowNoPart()
    {
        stepTitle.Text = "No part open";
        HideActs();
        stepText.Text = "Open a STEP file (Open STEP… at the top left). Calsavel then shows its bodies here and what each step still needs.";
        SetStatus("Ready");
        UpdateStepButtons();
    }

    /// <summary>
    /// A status set here also drops the line saved by OnAppStatus, so a later empty app status
    /// can't bring back an older line over this one.
    /// </summary>
    private void SetStatus(string text) { status.Text = text; statusBeforeApp = null; }

    /// <summary>A status text pushed from the part's document: shown while it lasts; empty
    /// brings back the line from before.</summary>
    private void OnAppStatus(string text)
    {
        try { if (ToWindowThread(() => OnAppStatus(text))) return; } // off a worker thread
        catch { return; }                                            // handle gone: nothing to tell
        // An empty text restores the line saved when the first app text arrived. For example,
        // "Ready", then "Meshing…", then "" shows "Ready" again.
        if (string.IsNullOrEmpty(text))
        {
            if (statusBeforeApp != null) { status.Text = statusBeforeApp; statusBeforeApp = null; }
        }
        else
        {
            // Only the first of several app texts in a row saves the line, so a chain of app texts
            // still restores the line from before them.
            statusBeforeApp ??= status.Text;
            status.Text = text;
        }
        // Refresh paints the label at once instead of waiting for the next paint cycle.
        try { if (status.IsHandleCreated) status.Refresh(); } catch (Exception x) { Log.Write("status: " + x.Message); }
    }

    /// <summary>
    /// Raised off the UI thread, the refresh is posted there; on the UI thread it runs directly.
    /// </summary>
    private void OnPartChanged(object? sender, EventArgs e) { if (ToWindowThread(Refresh2)) return; Refresh2(); }

    // ---- pick mode: the panel asks, the user answers in the 3D view ----

    internal static string PickLine(string? prompt, bool multi)
    {
        prompt = (prompt ?? "").Trim();
        if (prompt.Contains("Esc") || prompt.Contains("Ctrl+click")) return prompt;
        var hint = multi ? "Ctrl+click for more; Esc cancels" : "Esc cancels";
        return prompt.EndsWith(".") ? prompt.Substring(0, prompt.Length - 1) + " (" + hint + ")." : prompt + " (" + hint + ")";
    }

    private void OnPickChanged(object? sender, EventArgs e)
    {
        if (ToWindowThread(() => OnPickChanged(sender, e))) return;
        var req = Part?.PendingPick;
        // The yellow pick bar shows only while a pick is pending.
        DockFirst.Show(pickBar, req != null);
        pickText.Text = req == null ? "" : PickLine(req.Prompt, req.Multi);
        pickText.AutoEllipsis = true; // the prompt may exceed the bar
        pickTip ??= new SoloToolTip();
        pickTip.SetToolTip(pickText, req == null ? "" : pickText.Text); // the full prompt on hover
        if (req != null) Part!.SetSelection([]); // a pick starts empty
        // When no pick is pending, the view returns to face selection with several faces allowed.
        viewer?.SetSelectionMode(req == null ? "face" : req.Mode, req?.Multi ?? true);
    }

    private void OnSelectionChanged(object? sender, EventArgs e)
    {
        if (ToWindowThread(() => OnSelectionChanged(sender, e))) return;
        var sel = Part?.Selection ?? [];
        // Faces are grouped by their group, or by their own id when they have none, so a face
        // group counts once. Ids the part doesn't know are dropped.
        var faces = sel.Select(id => Part?.Face(id)).Where(f => f != null).GroupBy(f => f!.Group ?? f.Id).ToList();
        // At most three groups are described. Five groups, for example, give three descriptions
        // followed by "; and 2 more".
        SelectionText = faces.Count == 0
            ? "Nothing selected"
            : $"{faces.Count} {(faces.Count == 1 ? "face" : "faces")} selected: "
              + string.Join("; ", faces.Take(3).Select(g => FaceWords(g.ToList()!)))
              + (faces.Count > 3 ? $"; and {faces.Count - 3} more" : "");
        SetStatus(SelectionText);
        viewer?.ShowSelection(sel);
        // The tree then follows the selection through FollowFaces.
        FollowFaces(sel);
    }

    private void OnTreeSelected(TreeRow? r)
    {
        if (r == null) return;
        // selectedKeys holds the previous and the current row key. RowClicked uses the previous
        // one when the first Ctrl+click starts a multi-row mark.
        selectedKeys = (selectedKeys.Item2, r.Key);
        // A step row selects its step in the bottom panel; any other row shows its own text there.
        if (r.Step > 0) SelectStep(r.Step - 1);
        else ShowRow(r);
        // Nothing is reported to the windows while the tree is following the view's selection, or
        // when no part is open.
        if (followingFace || Part == null) return;
        try { SoloWindows.RowSelected(Part, viewer, r.Key); }
        catch (Exception x) { Log.Write("row " + r.Key + " selected: " + x.Message); }
    }

    internal IReadOnlyCollection<string> FaceMarks => faceMarks.ToList();
    /// <summary>
    /// Makes the tree follow the view. Several selected faces bold every boundary row they touch. A
    /// single face selects its row and moves an open boundary editor to it. Nothing happens during
    /// a pick.
    /// </summary>
    private void FollowFaces(IReadOnlyList<string> sel)
    {
        if (Part == null || Part.PendingPick != null) return;
        // The old marks are kept so the tree repaints only when the set actually changed.
        var old = faceMarks.ToList();
        faceMarks.Clear();
        try
        {
            if (sel.Count > 1)
                foreach (var k in SoloWindows.RowsForFaces(Part, sel)) faceMarks.Add(k); // every boundary the selection touches
            else if (sel.Count == 1)
            {
                var key = SoloWindows.RowForFace(Part, sel[0]);
                if (key != null)
                {
                    var node = NodeOf(key);
                    if (node != null && tree.SelectedNode != node) // dragging through faces must not re-select the same node
                    {
                        followingFace = true;
                        // Without a tree handle, AfterSelect is not raised, so the selection
                        // handler is called directly.
                        try { tree.SelectedNode = node; node.EnsureVisible(); if (!tree.IsHandleCreated) OnTreeSelected((TreeRow?)node.Tag); }
                        finally { followingFace = false; }
                    }
                    SoloWindows.EditorToRow(Part, key); // an open boundary editor follows
                }
            }
        }
        catch (Exception x) { Log.Write("faces → tree: " + x.Message); }
        // The first bold row is scrolled into view.
        if (faceMarks.Count > 0) NodeOf(faceMarks.First())?.EnsureVisible();
        if (!old.SequenceEqual(faceMarks)) tree.Invalidate();
    }

    /// <summary>
    /// Describes a face group by its first face's kind. A cylinder or sphere with a radius shows
    /// its diameter; anything else shows the summed area. The position is the area-weighted
    /// centroid: faces of 10 mm² at x 0 and 30 mm² at x 4 give x 3.
    /// </summary>
    private static string FaceWords(IReadOnlyList<PartFace> faces)
    {
        var f = faces[0];
        string shape = f.Kind switch
        {
            "plane" => "a flat face",
            "cylinder" => "a cylindrical face",
            "cone" => "a conical face",
            "sphere" => "a spherical face",
            "torus" => "a rounded face",
            _ => "a curved face"
        };
        double area = faces.Sum(x => x.AreaMm2);
        string size = f.RadiusMm is double r && (f.Kind == "cylinder" || f.Kind == "sphere")
            ? "Ø " + N(2 * r) + " mm"
            : N(area) + " mm²";
        var cen = new double[3];
        foreach (var pf in faces) if (pf.CentroidMm is { } c) { for (int i = 0; i < 3; i++) cen[i] += c[i] * pf.AreaMm2; }
        // With zero total area every weight is zero, so the centre reads 0, 0, 0.
        if (area > 0) for (int i = 0; i < 3; i++) cen[i] /= area;
        return $"{shape} {size} (at x {N(cen[0])}, y {N(cen[1])}, z {N(cen[2])} mm)";
    }

    /// <summary>
    /// Formats a millimetre value. From 100 up it is rounded and grouped, so 1234.6 becomes 1235
    /// grouped. From 10 up it shows no decimals, and below 10 one optional decimal. A "-0" result
    /// reads "0", and any other minus becomes the typographic minus.
    /// </summary>
    private static string N(double v)
    {
        var abs = Math.Abs(v);
        var s = abs >= 100 ? Fmt.F(Math.Round(v), "#,0") : Fmt.F(v, abs >= 10 ? "0" : "0.#");
        return s == "-0" ? "0" : s.Replace("-", "−");
    }

    private void OnVisibilityChanged(object? sender, EventArgs e)
    {
        if (ToWindowThread(() => OnVisibilityChanged(sender, e))) return;
        if (Part == null) return;
        // Each shown body's visibility is pushed to the viewer; bodies not in ShownBodies are not
        // touched.
        foreach (var b in Part.ShownBodies) viewer?.SetBodyVisible(b.Id, b.Visible);
    }

    private void ToggleBody(string? id, bool visible)
    {
        if (Part == null || id == null) return;
        Part.SetVisible(id, visible); // → VisibilityChanged → view + tree
        var b = Part.Bodies.FirstOrDefault(x => x.Id == id);
        if (b != null) SetStatus(b.Name + " " + (visible ? "shown" : "hidden"));
    }

    // ---- UI self tests (CALSAVEL_UI_TEST=1) ----

    private static bool UiTest => Environment.GetEnvironmentVariable("CALSAVEL_UI_TEST") == "1";

    /// <summary>Writes every open window to the log: its name, visibility, opacity and bounds.</summary>
    private void WindowsDiagnosis()
    {
        var lines = new List<string>();
        foreach (Form f in Application.OpenForms)
        {
            var extra = "";
            foreach (var name in new[] { "hold", "shownDone", "prepared", "editMode", "building" })
                if (f.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic) is { } fd)
                    extra += $" {name}={fd.GetValue(f)}";
            var hint = f.GetType().GetProperty("HintState")?.GetValue(f);
            lines.Add(FormattableString.Invariant($"window '{f.Text}' visible={f.Visible} opacity={f.Opacity:0.##} bounds={f.Bounds}{extra}") + (hint != null ? $" hint=[{hint}]" : ""));
        }
        foreach (var l in lines) Log.Write("diagnosis: " + l);
        SetStatus($"Diagnosis: {lines.Count} windows written to the log");
    }

    /// <summary>
    /// Exports the open part's study as JSON and asks the geometry server to build a job from it,
    /// in the folder named by CALSAVEL_UI_TEST_EXPORT. Cores default to 8 unless
    /// CALSAVEL_UI_TEST_CORES parses as an integer; SST is on unless CALSAVEL_UI_TEST_SST is "0".
    /// </summary>
    private async Task TestExportAsync()
    {
        var dir = Environment.GetEnvironmentVariable("CALSAVEL_UI_TEST_EXPORT");
        if (string.IsNullOrEmpty(dir))
        {
            SetStatus("Export: CALSAVEL_UI_TEST_EXPORT is not set");
            return;
        }

        try
        {
            var cores = int.TryParse(Environment.GetEnvironmentVariable("CALSAVEL_UI_TEST_CORES"), out var c) ? c : 8;
            var sst = Environment.GetEnvironmentVariable("CALSAVEL_UI_TEST_SST") != "0";
            var study = StudyIO.Export(Part!, new StudyIO.Machine { Cores = cores, Run = 1, Mode = "run", ConductingBodiesSst = sst });
            Directory.CreateDirectory(dir);
            // Written without a BOM, indented, and with relaxed escaping so non-ASCII text stays
            // readable in the file.
            File.WriteAllText(Path.Combine(dir, "app_study.json"), study.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }), new UTF8Encoding(false));
            // The server gets up to ten minutes, and its reply names the job folder.
            var res = await Part!.Geo.CallAsync("export_job", new JsonObject
            {
                ["study"] = study,
                ["out"] = Path.Combine(Path.GetFullPath(dir), "job")
            }, timeout: TimeSpan.FromMinutes(10));
            SetStatus("Exported: " + (string)res["job_dir"]!);
        }
        catch (Exception x)
        {
            Log.Write("test export: " + x);
            SetStatus("Export failed: " + x.Message);
        }
    }

    private async Task TestPickAsync()
    {
        try
        {
            // Starts a multi-face pick on the part and reports the face ids it returns. Cancelling
            // ends in "Pick cancelled".
            var faces = await Part!.PickAsync(new PickRequest { Prompt = "Click the faces where the flow comes in", Mode = "face", Multi = true });
            SetStatus($"Pick answered: {faces.Count} {(faces.Count == 1 ? "face" : "faces")}: {string.Join(", ", faces)}");
        }
        catch (OperationCanceledException)
        {
            SetStatus("Pick cancelled");
        }
    }

    /// <summary>Rebuilds the tree and the step bar from the shared product state.</summary>
    public void Refresh2()
    {
        // With no part, only the no-part panel is shown.
        if (Part == null) { ShowNoPart(); return; }
        // If the product state fails, the failure is logged and the window falls back to
        // StepsModel and TreeModel.
        try { State = ShellState.Of(Part); }
        catch (Exception x) { State = null; Log.Write("shell state: " + x.Message); }
        int next;
        // The product state is used only when it has all six steps; otherwise the else branch
        // evaluates them.
        if (State != null && State.Steps.Count == 6)
        {
            Steps = State.Steps.Select(s =>
            {
                var st = new StepState { Number = s.Number, Title = s.Title, State = s.State };
                st.Missing.AddRange(s.Missing);
                return st;
            }).ToList();
            // The part's own row comes first, followed by the product tree converted to the
            // window's rows.
            Rows = [TreeModel.PartRow(Part), .. State.Tree.Select(Convert)];
            // Part notices go at the top of the step 1 row, each once, by text. Their keys are the
            // step row's prefix plus ":notice:" and the notice code.
            var part1 = Rows.SelectMany(x => x.Flatten()).FirstOrDefault(row => row.Step == 1);
            if (part1 != null)
                foreach (var m in Part.Notices)
                {
                    if (!part1.Kids.Any(k => k.Label == m.Text))
                        part1.Kids.Insert(0, new TreeRow { Key = part1.Key.Split(':')[0] + ":notice:" + m.Code,
                            Icon = m.Severity == "warning" ? "warn" : "notice", Label = m.Text, Tip = m.Text });
                }
            // A negative next-step index from the state becomes step 0.
            next = Math.Max(0, State.Next.Item1);
        }
        else
        {
            // no product state: the body evaluates directly, the same rules
            Steps = StepsModel.Evaluate(Part);
            Rows = TreeModel.Build(Part);
            next = StepsModel.Next(Steps).Item1;
        }

        // While the opened note shows, it is inserted once as the first child of the part row.
        if (OpenedNote != null)
        {
            var row = Rows.FirstOrDefault(r => r.Key == "part");
            if (row != null && !row.Kids.Any(k => k.Key == "part:opened"))
                row.Kids.Insert(0, new TreeRow { Key = "part:opened", Icon = "notice",
                    Label = OpenedNote, Tip = "This STEP file has a saved project: it opened with its studies, boundaries, meshes and runs. What you change is saved there as you go." });
        }
        FillTree();
        UpdateStepButtons();
        FillUp();
        // The step shown is the user's own choice if there is one, else step 5 while a run is
        // being followed, else the next step still to do.
        SelectStep(userChoseStep ? selectedStep : runFollow ? 4 : next);
        // With product state, the viewer gets its colours and veils; without it, only the tags'
        // roles.
        if (State != null && viewer != null)
        {
            viewer.ShowTagLooks(State.Colours);
            viewer.ShowVeils(State.Veils);
        }
        else viewer?.ShowTags(Part.Tags.ToDictionary(kv => kv.Key, kv => kv.Value.Role)); // pick marks follow the roles
    }

    /// <summary>A product-state row in the window's own tree shape.</summary>
    private static TreeRow Convert(Calsavel.TreeRow r)
    {
        // A key of the form "prefix:stepN" becomes a step row numbered N; for example "s1:step3"
        // gives 3. Any other key gives 0, and children convert recursively.
        var step = System.Text.RegularExpressions.Regex.Match(r.Key ?? "", @"^[^:]+:step(\d)$");
        var row = new TreeRow { Key = r.Key, Label = r.Label, Icon = r.Icon, Look = r.Look, Tip = r.Tip,
            Step = step.Success ? int.Parse(step.Groups[1].Value) : 0 };
        foreach (var k in r.Kids) row.Kids.Add(Convert(k));
        return row;
    }

    /// <summary>Opens (or brings up) the window of one step, 1..6.</summary>
    private void OpenStepWindow(int step)
    {
        if (Part == null) return;
        // A failure is logged and shown; Refresh2 runs either way so the tree picks up what the
        // window changed.
        try { SoloWindows.OpenStep(step, Part, viewer, this); }
        catch (Exception x) { Log.Write($"step {step}: " + x); SetStatus($"We could not open step {step}: " + x.Message); }
        Refresh2();
    }

    private void OnRunEnded(IPartModel part, string title, string text)
    {
        if (ToWindowThread(() => OnRunEnded(part, title, text))) return;
        // Only a run of the current part writes its end to the status line.
        if (ReferenceEquals(part, Part)) SetStatus($"{title}: {text}");
    }

    private void ShowOpenedNote()
    {
        // Text, tooltip and visibility follow OpenedNote together, and the panel refits because
        // the line changes its height.
        var note = OpenedNote;
        openedLine.Text = note ?? "";
        outTips.SetToolTip(openedLine, note ?? "");
        DockFirst.Show(openedLine, note != null);
        FitBottom();
    }

    /// <summary>The bottom panel's "opened project" line while it is shown.</summary>
    internal string? OpenedLineForTest => IsShownInParent(openedLine) ? openedLine.Text : null;

    private void ShowProjectSentences()
    {
        // Shows the project's sentences in the bottom panel: red when some items of the project
        // were not placed, amber otherwise.
        var notPlaced = SoloProject.NotPlacedOf(Part).Count > 0;
        stepTitle.Text = "The project";
        HideActs();
        stepText.Text = string.Join("\n", ProjectSentences);
        stepText.ForeColor = notPlaced ? Color.FromArgb(198, 40, 40) : Color.FromArgb(178, 106, 0);
        FitBottom();
    }

    public AiStudyWindow? OpenAiStudy()
    {
        // With no part, the free plan gets the full-version sentence instead of the advice to open
        // a file.
        if (Part == null)
        {
            SetStatus(SoloPlan.IsFree ? "AI study is in the full version. Without it, set up the study by hand in the six steps, run it, and read the results and the verdict." : "Open a STEP file first: AI study sets up a study of the open part.");
            return null;
        }
        try
        {
            var w = SoloWindows.OpenAiStudy(Part, viewer, this);
            Refresh2();
            return w;
        }
        catch (Exception x)
        {
            Log.Write("AI study: " + x);
            SetStatus("We could not open AI study: " + x.Message);
            return null;
        }
    }

    public TutorWindow? OpenTutor()
    {
        // Only one tutor window exists at a time; an existing one is brought to the front and
        // returned.
        if (TutorWindow.Current != null && !TutorWindow.Current.IsDisposed)
        {
            Ui.Front(TutorWindow.Current);
            return TutorWindow.Current;
        }
        // The tutor gets a getter for the current part, the command runner and a settings opener.
        var w = new TutorWindow(() => Part, RunTutorCommand, () =>
        {
            try { SettingsDialog.Show(); }
            catch (ShownWithoutScreen) { throw; }
            catch (Exception x) { Log.Write("settings: " + x.Message); }
        });
        Ui.Modeless(w, this);
        return w;
    }

    public void RunTutorCommand(int i)
    {
        var cmds = SoloFinder.Index();
        // i indexes the finder's command list; an index out of range is logged and nothing runs.
        if (i < 0 || i >= cmds.Count)
        {
            Log.Write("tutor: command " + i + " (none)");
            return;
        }
        Log.Write("tutor: command " + cmds[i].Title);
        try { cmds[i].Run(); }
        catch (Exception x)
        {
            Log.Write("tutor command: " + x);
            SetStatus("We could not open it: " + x.Message);
        }
    }

    /// <summary>
    /// Runs Report, Video or Compare through the finder shell. It returns false without a part, or
    /// on a failure, which is logged and shown. ShownWithoutScreen is rethrown.
    /// </summary>
    public bool RunOutput(string what, Action<IFinderShell> go)
    {
        if (Part == null)
        {
            SetStatus("Open a STEP file first: " + what + " works on a run of its study.");
            return false;
        }
        try
        {
            go(SoloFinder.Shell);
            Refresh2();
            return true;
        }
        catch (ShownWithoutScreen) { throw; }
        catch (Exception x)
        {
            Log.Write(what + ": " + x);
            SetStatus("We could not open " + what + ": " + x.Message);
            return false;
        }
    }

    private void OpenRowWindow(TreeRow r)
    {
        // A failure is logged and shown; the refresh runs either way.
        try { SoloWindows.OpenRow(r.Key, Part, viewer, this); }
        catch (Exception x)
        {
            Log.Write("row " + r.Key + ": " + x);
            SetStatus("We could not open this: " + x.Message);
        }
        Refresh2();
    }

    internal void OpenFaceWindow(string face)
    {
        if (Part == null) return;
        try { SoloWindows.OpenFace(Part, viewer, this, face); }
        catch (Exception x)
        {
            Log.Write("double-click: " + x);
            SetStatus("We could not open 2 Boundaries: " + x.Message);
        }
    }

    internal void FaceMenu(string face)
    {
        // Nothing opens while a pick is pending or for an unknown face id.
        if (Part == null || Part.PendingPick != null || Part.Face(face) == null) return;
        var menu = new ContextMenuStrip();
        // Without any study, the only item is a disabled "Set boundary…" whose tip points to New
        // study.
        if (Part.Studies.Count == 0)
        {
            var item = menu.Items.Add("Set boundary…");
            item.Enabled = false;
            item.ToolTipText = "Make a study first (New study…)";
        }
        else Fill(menu, SoloWindows.FaceMenu(Part, viewer, this, face));
        ShowMenu(menu, null);
    }

    private void Fill(ContextMenuStrip menu, IEnumerable<RowMenuItem> items)
    {
        foreach (var item in items)
        {
            // Each item's action runs through Act, so a failure is logged and the tree refreshes.
            // A tip that only repeats the label is dropped.
            var act = item.Do;
            var label = item.Label;
            menu.Items.Add(item.Label, null, (_, _) => Act(label, act)).ToolTipText = item.Tip == item.Label ? null : item.Tip;
        }
    }

    /// <summary>
    /// Runs a menu action. A failure is logged and shown with the label minus its trailing
    /// ellipsis. Marks clear and the window refreshes either way.
    /// </summary>
    private void Act(string what, Action act)
    {
        try { act(); }
        catch (Exception x)
        {
            Log.Write(what + ": " + x);
            SetStatus("We could not do this (" + what.TrimEnd('…') + "): " + x.Message);
        }
        marked.Clear();
        Refresh2();
    }

    private void ShowMenu(ContextMenuStrip menu, Point? at)
    {
        // Separators are recorded as "—" in LastMenu; disabled items are marked "(greyed)".
        LastMenu = menu.Items.Cast<ToolStripItem>().Select(i => i is ToolStripSeparator ? "—" : i.Text + (i.Enabled ? "" : " (greyed)")).ToList();
        if (Ui.TestMenu != null || Ui.NoScreen) { Ui.Menu(menu); return; }
        menu.Closed += (_, _) => BeginInvoke(menu.Dispose);
        // Shown at the given tree point when there is one, else at the cursor.
        if (at is { } p) menu.Show(tree, p);
        else menu.Show(Cursor.Position);
    }

    private void RowClicked(TreeNode? n, MouseButtons button, bool ctrl, Point at)
    {
        if (n?.Tag is not TreeRow r || Part == null) return;
        // A left click with Ctrl on a boundary row toggles that row in the marked set; a plain
        // click clears the marks and makes the row the current one.
        if (button == MouseButtons.Left)
        {
            if (ctrl && SoloWindows.BoundaryOfRow(r.Key) != null)
            {
                // The first Ctrl+click also marks the row selected before it, if that row is a
                // boundary, so a click followed by a Ctrl+click marks both rows.
                var other = selectedKeys.Item2 == r.Key ? selectedKeys.Item1 : selectedKeys.Item2;
                if (marked.Count == 0 && other != null && other != r.Key && SoloWindows.BoundaryOfRow(other) != null) marked.Add(other);
                if (!marked.Remove(r.Key)) marked.Add(r.Key);
            }
            else
            {
                marked.Clear();
                if (selectedKeys.Item2 != r.Key) selectedKeys = (selectedKeys.Item2, r.Key);
            }
            tree.Invalidate();
            // An action row acts on a single click. The key and the time are stored so the second
            // click of a double-click doesn't act again.
            if (!ctrl && IsActionRow(r))
            {
                actedAt = (r.Key, Environment.TickCount64);
                if (IsHandleCreated) BeginInvoke(() => OnRowOpen(r));
                else OnRowOpen(r);
            }
            return;
        }
        if (button != MouseButtons.Right) return;
        // A right click on an unmarked row clears the marks. On a marked row, the menu acts on the
        // clicked row first and then on every other marked row.
        if (!marked.Contains(r.Key))
        {
            marked.Clear();
            tree.Invalidate();
        }
        tree.SelectedNode = n;
        var keys = !marked.Contains(r.Key) ? [r.Key] : new[] { r.Key }.Concat(marked.Where(k => k != r.Key)).ToList();
        var menu = RowMenu(r, keys);
        // An empty menu is disposed without being shown, and LastMenu is cleared.
        if (menu.Items.Count == 0)
        {
            LastMenu = [];
            menu.Dispose();
            return;
        }
        ShowMenu(menu, at);
    }

    private ContextMenuStrip RowMenu(TreeRow r, List<string> keys)
    {
        var menu = new ContextMenuStrip();
        List<RowMenuItem> items;
        // If the menu builder fails, the failure is logged and the menu keeps only the additions
        // made here.
        try { items = SoloWindows.TreeMenu(Part, viewer, this, keys); }
        catch (Exception x)
        {
            Log.Write("menu " + r.Key + ": " + x);
            items = [];
        }
        var sid = SoloWindows.StudyOfRow(r.Key);
        // On a study row, the variant item goes between the study's own items and "Delete study…",
        // which stays last.
        if (sid != null)
        {
            Fill(menu, items.Where(i => i.Label != "Delete study…"));
            menu.Items.Add("Use another STEP file as a variant…", null, async (_, _) => await MakeVariantFromMenuAsync(sid)).ToolTipText =
                "Choose the STEP file of a variant of this part. We make a new project for it with this study's set-up and runs, so Compare can put the two runs side by side. This project and its file stay as they are.";
            Fill(menu, items.Where(i => i.Label == "Delete study…"));
            return menu;
        }
        Fill(menu, items);
        if (r.Key == "part")
        {
            // The part row ends with a separator and Close part.
            if (menu.Items.Count > 0) menu.Items.Add(new ToolStripSeparator());
            ((ToolStripMenuItem)menu.Items.Add("Close part", null, (_, _) => ClosePart())).ShortcutKeyDisplayString = "Ctrl+W";
        }
        // A body row ends with Hide or Show, depending on its current visibility.
        var bid = SoloWindows.BodyOfRow(r.Key);
        if (bid != null)
        {
            var body = Part!.Bodies.FirstOrDefault(x => x.Id == bid);
            if (body != null)
            {
                if (menu.Items.Count > 0) menu.Items.Add(new ToolStripSeparator());
                if (body.Visible) menu.Items.Add("Hide", null, (_, _) => ToggleBody(bid, false));
                else menu.Items.Add("Show", null, (_, _) => ToggleBody(bid, true));
            }
        }
        return menu;
    }

    private bool TreeKey(TreeNode? n, Keys key)
    {
        // Enter opens any row. F2 renames and Delete deletes, but only on a study row. true means
        // the key was used.
        if (key == Keys.Enter && n?.Tag is TreeRow open && Part != null)
        {
            OnRowOpen(open);
            return true;
        }
        if (n?.Tag is not TreeRow r || Part == null) return false;
        var sid = SoloWindows.StudyOfRow(r.Key);
        if (sid == null) return false;
        if (key == Keys.F2)
        {
            Act("Rename study…", () => SoloWindows.RenameStudy(Part, viewer, this, sid));
            return true;
        }
        if (key == Keys.Delete)
        {
            DeleteStudy(sid);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Searches every node depth-first by row key; the first match wins.
    /// </summary>
    private TreeNode? NodeOf(string key) => AllNodes(tree.Nodes).FirstOrDefault(n => ((TreeRow)n.Tag!).Key == key);

    internal void ClickRowForTest(string key, MouseButtons button, bool ctrl = false)
    {
        // An unknown key throws and lists the keys present.
        var node = NodeOf(key) ?? throw new ArgumentException("no tree row " + key + ": " + string.Join(", ", AllNodes(tree.Nodes).Select(x => ((TreeRow)x.Tag!).Key)));
        if (button == MouseButtons.Left) tree.SelectedNode = node;
        RowClicked(node, button, ctrl, Point.Empty);
    }

    internal bool KeyOnRowForTest(string key, Keys k)
    {
        var node = NodeOf(key) ?? throw new ArgumentException("no tree row " + key);
        tree.SelectedNode = node;
        return TreeKey(node, k);
    }

    internal void SelectRowForTest(string key)
    {
        var node = NodeOf(key) ?? throw new ArgumentException("no tree row " + key);
        tree.SelectedNode = node;
        // Without a handle, AfterSelect is not raised, so the handler is called directly.
        if (!tree.IsHandleCreated) OnTreeSelected((TreeRow?)node.Tag);
    }

    internal IReadOnlyList<string> MarkedRows => marked.ToList();

    internal void SetBoundary(string face)
    {
        // Opens the boundaries window on the given face; a failure is logged and shown.
        try { SoloWindows.OpenBoundaries(Part, viewer, this, null, face); }
        catch (Exception x)
        {
            Log.Write("set boundary: " + x);
            SetStatus("We could not open 2 Boundaries: " + x.Message);
        }
    }

    internal async Task<VariantMade?> MakeVariantFromMenuAsync(string? studyId, CancellationToken ct = default)
    {
        // Asks for the variant's file, confirms closing the current part, closes its windows, then
        // hands the file to MakeVariantAsync. Every refusal returns null and keeps the part.
        if (Part == null || studyId == null) return null;
        string file;
        using (var dlg = new OpenFileDialog
        {
            Filter = "STEP files (*.step;*.stp)|*.step;*.stp|All files (*.*)|*.*",
            Title = "Choose the STEP file of the variant",
            InitialDirectory = Path.GetDirectoryName(Part.Path)
        })
        {
            if (Ui.Modal(dlg, this) != DialogResult.OK) return null;
            file = dlg.FileName;
        }
        var m = Part;
        // AskLine returns 0 for its only button, "Open the variant"; any other answer keeps the
        // part.
        if (Ui.AskLine("Use another STEP file as a variant", $"Close {m.DisplayName} and open the variant {Path.GetFileName(file)}?",
                PartClosing.OpenAnotherLines(m), ["Open the variant"], null, this) != 0)
        {
            SetStatus(m.DisplayName + " stays open.");
            return null;
        }
        // The part's windows close here but the part itself stays set; MakeVariantAsync replaces
        // it.
        if (!ClosePartWindows(m, PartClosing.LiveJobs(m).Count > 0)) return null;
        return await MakeVariantAsync(studyId, file, ct);
    }

    /// <summary>
    /// Reads another STEP file and carries a study over into a new project for it. The result is a
    /// refusal, a variant with nothing carried over, or a variant that opens. Only a GeoProblem is
    /// caught here; other exceptions reach the caller.
    /// </summary>
    public async Task<VariantMade?> MakeVariantAsync(string? studyId, string? otherStep = null, CancellationToken ct = default)
    {
        if (Part == null || studyId == null) return null;
        if (otherStep == null)
        {
            using var dlg = new OpenFileDialog
            {
                Filter = "STEP files (*.step;*.stp)|*.step;*.stp|All files (*.*)|*.*",
                Title = "Choose the STEP file of the variant",
                InitialDirectory = Path.GetDirectoryName(Part.Path)
            };
            if (Ui.Modal(dlg, this) != DialogResult.OK) return null;
            otherStep = dlg.FileName;
        }
        Part.CancelPick();
        var name = Path.GetFileName(otherStep);
        SetStatus("Reading " + name + " and carrying the study over…");
        // Read progress goes to the status line as stage and percent.
        var progress = new Progress<GeoProgress>(p => SetStatus($"Reading {name}: {p.Stage}, {p.Pct} %"));
        VariantMade made;
        try
        {
            made = await SoloProject.MakeVariantAsync(Geo, Part, studyId, otherStep, progress, ct);
        }
        catch (GeoProblem x)
        {
            Ui.Notice("variant", "We could not read " + name + ": " + x.Message, false, this);
            SetStatus("We could not read " + name + ".");
            return null;
        }
        // LastVariant keeps the result for every outcome from here on.
        LastVariant = made;
        // A refusal is shown and the current part stays.
        if (made.Refused != null)
        {
            Ui.Notice("variant", made.Refused, false, this);
            SetStatus(made.Refused);
            return made;
        }
        if (made.Nothing != null)
        {
            SetStatus(made.Nothing);
            // When nothing carries over, the user picks between opening the variant with a fresh
            // study and reopening the original. A dismissed question counts as keeping, and the
            // original is reopened without closing first.
            if (Ui.Ask("variant", made.Nothing, "Open it with a fresh study", "Keep this part").GetValueOrDefault())
            {
                // The variant's own project is attached, and a new study is started on it.
                var open = await SoloProject.AttachAsync(made.Part, ct);
                ApplyPart(open.Part);
                ProjectSentences = open.Sentences.ToList();
                try { SoloWindows.NewStudy(Part, viewer, this); }
                catch (Exception x) { Log.Write("variant: new study: " + x.Message); }
                Refresh2();
            }
            else
            {
                await OpenPartAsync(made.OriginalPath, ct, false);
            }
            return made;
        }
        // Otherwise the variant opens as the part, with its project's sentences shown in the
        // bottom panel.
        ApplyPart(made.Open.Part);
        ProjectSentences = made.Open.Sentences.ToList();
        foreach (var s in ProjectSentences) Log.Write("project: " + s);
        if (ProjectSentences.Count > 0) ShowProjectSentences();
        return made;
    }

    public void OpenSuggest()
    {
        Log.Write("suggest: not in this version (removed for launch, F4)");
    }

    public void StartUp()
    {
        SendOutboxInBackground();
        // The update check and the licence start are each guarded; a failure is logged and startup
        // goes on.
        try { SoloUpdate.CheckAtStart(); }
        catch (Exception x) { Log.Write("update check at start: " + x.Message); }
        try
        {
            // The licence's show action runs once, from a 900 ms timer that stops and disposes
            // itself before calling it.
            SoloLicence.AtStart(false, show =>
            {
                var t = new System.Windows.Forms.Timer { Interval = 900 };
                t.Tick += (_, _) =>
                {
                    t.Stop();
                    t.Dispose();
                    try { show(); }
                    catch (Exception x) { Log.Write("licence at start: " + x.Message); }
                };
                t.Start();
            });
        }
        catch (Exception x)
        {
            Log.Write("licence at start: " + x.Message);
        }
    }

    internal void CloseOthers()
    {
        // Closes every other live form of this thread and logs each one. A form still not disposed
        // after Close is disposed anyway.
        foreach (var f in Application.OpenForms.Cast<Form>().Where(f => !ReferenceEquals(f, this) && !f.IsDisposed && !f.InvokeRequired).ToList())
        {
            try
            {
                Log.Write("closing with the app: " + f.Text);
                f.Close();
                if (!f.IsDisposed) f.Dispose();
            }
            catch (Exception x)
            {
                Log.Write("closing with the app: " + x.Message);
            }
        }
    }

    private void OnBodiesChanged(object? sender, EventArgs e)
    {
        if (ToWindowThread(() => OnBodiesChanged(sender, e))) return;
        Refresh2();
        // After the refresh, the view reloads the part if the window is shown.
        if (Part != null && IsHandleCreated && Visible) EnsureViewer()?.LoadPartAsync(Part, true);
    }

    private void OnWindowsChanged(IPartModel part)
    {
        // Only changes for the current part refresh the window, after moving to the UI thread.
        if (!ReferenceEquals(part, Part)) return;
        if (ToWindowThread(Refresh2)) return;
        Refresh2();
    }

    internal void OnRowShown(IPartModel part, string key)
    {
        // Selects and reveals the row with the given key. It does nothing for another part, for a
        // disposed window, or when the row is already selected.
        if (!ReferenceEquals(part, Part) || IsDisposed) return;
        if (ToWindowThread(() => OnRowShown(part, key))) return;
        var node = AllNodes(tree.Nodes).FirstOrDefault(x => (x.Tag as TreeRow)?.Key == key);
        if (node == null || tree.SelectedNode == node) return;
        tree.SelectedNode = node;
        node.EnsureVisible();
    }

    internal string? SelectedRowKey => (tree.SelectedNode?.Tag as TreeRow)?.Key;

    // ---- the up direction ----

    private void FillUp()
    {
        // With no part, the up list is emptied and disabled.
        if (Part == null)
        {
            upBox.Enabled = false;
            upBox.Items.Clear();
            upBox.AccessibleDescription = UpTip;
            return;
        }
        // UpOf gives the axis and how it came about. The cases below read "assumed",
        // "unconfirmed", "ground" and "air box"; any other value counts as chosen.
        var (axis, how) = ShellState.UpOf(Part);
        UpShown = (axis, how);
        ShowUpConfirm(how == "unconfirmed", axis);
        var mark = how switch
        {
            "assumed" or "unconfirmed" => " (assumed)",
            "ground" => " (Ground face)",
            "air box" => " (air box)",
            _ => ""
        };
        // Only the current axis carries its mark, for example "−Z (assumed)"; the other entries
        // show the plain axis.
        var items = UpAxes.Select(a => a == axis ? Pretty(a) + mark : Pretty(a)).ToArray();
        // Items are replaced only when they differ, so the list isn't rebuilt on every refresh.
        if (!upBox.Items.Cast<string>().SequenceEqual(items))
        {
            upBox.Items.Clear();
            upBox.Items.AddRange(items);
        }
        var index = Array.IndexOf(UpAxes, axis);
        // An axis not in UpAxes gives index -1, which clears the selection.
        if (upBox.SelectedIndex != index) upBox.SelectedIndex = index;
        // A ground face or an air box sets the axis elsewhere, so the list is disabled then.
        upBox.Enabled = !(how == "ground" || how == "air box");
        upBox.AccessibleDescription = how switch
        {
            "assumed" => "Assumed: a STEP file does not say which way is up. Choose it to confirm. ",
            "unconfirmed" => UnconfirmedTip(axis),
            "ground" => "Set by the study's Ground face (up is away from it): change the Ground face in 2 Boundaries. ",
            "air box" => "The air box's own up: change it in 1 Geometry › Air box. ",
            _ => "Chosen. "
        } + UpTip;
        upTips.SetToolTip(upBox, upBox.AccessibleDescription);
        upTips.SetToolTip(upLabel, UpTip);
    }

    internal static string UnconfirmedTip(string axis) =>
        $"Assumed, not confirmed: this study measures lift along {Pretty(axis)} and gravity pulls against it, but a STEP file does not say which way is up. "
        + $"Click \"{UpConfirmText}\" to keep {Pretty(axis)}, or choose another axis in the list. ";

    private void ShowUpConfirm(bool on, string axis)
    {
        UpConfirmShown = on;
        // Height and visibility change only when the confirm state flips. The height is scaled by
        // the ribbon's factor; factor 1.5 gives 84 for the tall panel and 54 for the short one.
        if (upConfirmFlagged != on)
        {
            upConfirm.Visible = on;
            upConfirmFlagged = on;
            // With no ribbon, the factor is 1.
            var k = ribbon?.K ?? 1f;
            var height = (int)Math.Round((double)((on ? UpPanelTall : UpPanelShort) * k));
            if (upPanel.Height != height)
            {
                upPanel.Height = height;
                ribbon?.PerformLayout();
            }
        }
        if (on)
        {
            upConfirm.AccessibleDescription = UnconfirmedTip(axis) + UpTip;
            upTips.SetToolTip(upConfirm, UnconfirmedTip(axis) + UpTip);
        }
    }

    internal bool UpConfirmShown { get; private set; }
    internal LinkLabel UpConfirmLink => upConfirm;

    private static string Pretty(string a) => a.Replace("-", "−");

    internal (string, string) UpShown { get; private set; }

    internal (IReadOnlyList<string>, string?, bool) UpPicker =>
        (upBox.Items.Cast<string>().ToList(), upBox.SelectedItem as string, upBox.Enabled);

    private void ChooseUp()
    {
        // A negative index means nothing is chosen.
        if (Part == null || upBox.SelectedIndex < 0) return;
        ChooseUpForTest(UpAxes[upBox.SelectedIndex]);
    }

    internal void ChooseUpForTest(string axis)
    {
        string? refusal;
        // ChooseUp returns a refusal sentence or null. A refusal, or an exception turned into one,
        // goes to the status, and the refresh puts the list back.
        try { refusal = ShellState.ChooseUp(Part, axis); }
        catch (Exception x)
        {
            Log.Write("up: " + x);
            refusal = "We could not set up: " + x.Message;
        }
        if (refusal != null)
        {
            SetStatus(refusal);
            Refresh2();
            return;
        }
        // On success the view turns to the new up, the window refreshes, and an open boundary
        // window follows.
        viewer?.SetUp(axis);
        SetStatus("Up is " + Pretty(axis));
        Refresh2();
        BoundaryWindow.SoloUpFollowOpen();
    }

    // ---- the project panel: the whole part as a tree ----

    private void FillTree()
    {
        // Expansion is remembered by row key. Rows known before keep their state; on the first
        // fill, or for rows new since the last one, active rows, the part row and step 1 rows
        // open.
        var expanded = new HashSet<string>(AllNodes(tree.Nodes).Where(n => n.IsExpanded).Select(n => ((TreeRow)n.Tag!).Key));
        var known = new HashSet<string>(AllNodes(tree.Nodes).Select(n => ((TreeRow)n.Tag!).Key));
        var first = tree.Nodes.Count == 0;
        tree.BeginUpdate();
        try
        {
            tree.Nodes.Clear();
            foreach (var r in Rows) tree.Nodes.Add(Node(r));
            foreach (var n in AllNodes(tree.Nodes))
            {
                var r = (TreeRow)n.Tag!;
                var open = first || !known.Contains(r.Key)
                    ? r.Look == "active" || r.Key == "part" || r.Key.EndsWith(":step1")
                    : expanded.Contains(r.Key);
                if (open) n.Expand();
            }
        }
        finally
        {
            tree.EndUpdate();
        }
        var keys = new HashSet<string>(AllNodes(tree.Nodes).Select(n => ((TreeRow)n.Tag!).Key));
        // Marks whose rows no longer exist are dropped.
        marked.RemoveAll(k => !keys.Contains(k));
        FitNodes();
    }

    public static string TreeTip(TreeRow r)
    {
        string? state = r.Icon switch
        {
            "done" => "✓ Done: set and confirmed.",
            "sug" => "◎ Suggested: filled in by Calsavel, not confirmed yet: open it and click OK.",
            "todo" => "? Not set yet.",
            "warn" => "⚠ Check this.",
            "bad" => "✗ Blocks the run: fix this first.",
            "run" => "▶ Running.",
            "later" => "Opens after the first run.",
            _ when r.Key != null && r.Key.EndsWith(":colours") => "■ Colour key, not a setting: the colours are fixed by the boundary type. Settings › Boundary colours on the faces switches them off on the part.",
            _ when IsColour(r.Icon) && r.Icon == "col_9E9E9E" => (r.Key ?? "").Contains(":bnd:") ? "■ Grey: left as it is (Calsavel's default for it); set it to change it." : null,
            _ when IsColour(r.Icon) => "■ Set: the square is this boundary's colour on the part (inlets blue, outlets orange, open sides green, slip violet).",
            _ => null
        };
        // The state sentence for the icon goes first, then the label, then the tip unless the tip
        // is empty or repeats the label.
        var body = string.IsNullOrEmpty(r.Tip) || r.Tip == r.Label ? r.Label : r.Label + "\n" + r.Tip;
        return state == null ? body : state + "\n" + body;
    }

    private TreeNode Node(TreeRow r)
    {
        var key = TreeImageKey(r.Icon);
        // Colour icons are drawn and added to the image list the first time they are needed.
        if (!icons.Images.ContainsKey(key)) icons.Images.Add(key, DrawIcon(key, 16));
        var node = new TreeNode(r.Label) { Tag = r, ImageKey = key, SelectedImageKey = key, ToolTipText = TreeTip(r) };
        // Rows that are active or next show in bold; inactive and muted rows show in grey.
        if (r.Look == "active" || r.Look == "next") node.NodeFont = new Font(tree.Font, FontStyle.Bold);
        if (r.Look == "inactive" || r.Look == "muted") node.ForeColor = Color.Gray;
        foreach (var k in r.Kids) node.Nodes.Add(Node(k));
        return node;
    }

    private void FitNodes()
    {
        // Only repaints. Fitting happens per row in ShownText when the row is drawn.
        tree.Invalidate();
    }

    internal string ShownText(TreeNode n)
    {
        // Room for the text is the client width minus margins, the icon, and one indent per level
        // plus one. The part row also leaves room for the close cross. For a client 300 wide at
        // level 1 with indent 16, that is 300−6−20−32−8 = 234 at 96 dpi.
        var full = WithoutBodyName(n);
        var width = tree.ClientSize.Width - this.LogicalToDeviceUnits(6);
        if (width <= 0) return full;
        var image = (icons?.ImageSize.Width ?? 16) + this.LogicalToDeviceUnits(4);
        var room = width - image - (n.Level + 1) * tree.Indent - this.LogicalToDeviceUnits(8);
        if ((n.Tag as TreeRow)?.Key == "part" && n.Level == 0) room -= CloseCross().Width;
        return FitRow(full, n.NodeFont ?? tree.Font, room);
    }

    internal static string FitRow(string full, Font font, int room)
    {
        const TextFormatFlags flags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;
        // Text that fits is returned unchanged. When " · " starts at index 16 or later, the head
        // before it is shortened and the tail kept whole. If not even 12 head characters plus "…"
        // fit, the 12-character head and the tail are shortened together.
        if (room <= 0 || TextRenderer.MeasureText(full, font, Size.Empty, flags).Width <= room) return full;
        var dot = full.IndexOf(" · ", StringComparison.Ordinal);
        if (dot >= 16)
        {
            var head = full.Substring(0, dot);
            var tail = full.Substring(dot);
            var left = room - TextRenderer.MeasureText(tail, font, Size.Empty, flags).Width;
            if (left >= TextRenderer.MeasureText(head.Substring(0, 12) + "…", font, Size.Empty, flags).Width)
                return Ellipsis(head, font, left) + tail;
            return Ellipsis(head.Substring(0, 12).TrimEnd() + "…" + tail, font, room);
        }
        return Ellipsis(full, font, room);
    }

    internal static string WithoutBodyName(TreeNode n)
    {
        // When an ancestor's label has "name · " and this row's label starts with the same prefix,
        // the prefix is dropped. Under "Pump · steel", for example, "Pump · inlet" shows as
        // "inlet".
        var label = (n.Tag as TreeRow)?.Label ?? n.Text ?? "";
        for (var p = n.Parent; p != null; p = p.Parent)
        {
            var parent = (p.Tag as TreeRow)?.Label ?? p.Text ?? "";
            var dot = parent.IndexOf(" · ", StringComparison.Ordinal);
            if (dot > 0)
            {
                var prefix = parent.Substring(0, dot + 3);
                if (label.StartsWith(prefix, StringComparison.Ordinal) && label.Length > prefix.Length)
                    return label.Substring(prefix.Length);
            }
        }
        return label;
    }

    internal Rectangle CloseCross()
    {
        // The square of the close cross at the right end of the first row, when that row is the
        // part row. Its width is the row's height, but at least 22 logical pixels. It is empty
        // when there is no part row or the row isn't laid out yet.
        if (tree.Nodes.Count == 0 || (tree.Nodes[0].Tag as TreeRow)?.Key != "part") return Rectangle.Empty;
        var b = tree.Nodes[0].Bounds;
        if (b.Height <= 0) return Rectangle.Empty;
        var side = Math.Max(b.Height, this.LogicalToDeviceUnits(22));
        return new Rectangle(Math.Max(0, tree.ClientSize.Width - side), b.Y, side, b.Height);
    }

    private void TipFor(TreeNode? n, Point at)
    {
        // The tip updates only when the node, the cross hover or the glyph hover changed, so mouse
        // moves within a row don't show it again.
        if (n == tipNode && onCross == tipCross && onGlyph == tipGlyph) return;
        tipNode = n;
        tipCross = onCross;
        tipGlyph = onGlyph;
        // Over the cross, with no node under the mouse, the part row is used.
        if (onCross && n == null && tree.Nodes.Count > 0 && (tree.Nodes[0].Tag as TreeRow)?.Key == "part")
            n = tree.Nodes[0];
        string? text;
        if (onCross && n != null && (n.Tag as TreeRow)?.Key == "part") text = CloseCrossTip;
        else if (n == null) text = null;
        else if (onGlyph) text = GlyphTip(n);
        else text = n.ToolTipText is { Length: > 0 } tip ? tip : (n.Tag as TreeRow)?.Label ?? n.Text;
        SoloToolTip.SetAtMouse(rowTip, tree, text ?? "", at);
        tree.AccessibleDescription = text;
    }

    private TreeNode? RowAt(Point p)
    {
        var hit = tree.HitTest(p);
        // Also records whether the mouse is on the expand glyph of a row that has children.
        onGlyph = hit.Node != null && hit.Node.Nodes.Count > 0 && (hit.Location & TreeViewHitTestLocations.PlusMinus) != 0;
        return hit.Node;
    }

    internal static string GlyphTip(TreeNode n)
    {
        var label = (n.Tag as TreeRow)?.Label ?? n.Text ?? "";
        var dot = label.IndexOf(" · ", StringComparison.Ordinal);
        // The tip names only the label's part before " · ".
        if (dot > 0) label = label.Substring(0, dot);
        return (n.IsExpanded ? "Hide the lines under " : "Show the lines under ") + label;
    }

    internal string? TreeTipNowForTest => rowTip?.GetToolTip(tree);
    internal TreeView TreeForTest => tree;

    private void DrawRow(object? sender, DrawTreeNodeEventArgs e)
    {
        var n = e.Node;
        if (n == null || e.Bounds.IsEmpty) return;
        const TextFormatFlags flags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
        var font = n.NodeFont ?? tree.Font;
        // Rows touched by the view's selection draw bold, with one cached bold font.
        if (n.Tag is TreeRow faceRow && faceMarks.Contains(faceRow.Key))
            font = boldTree ??= new Font(tree.Font, FontStyle.Bold);
        // Marked rows draw like selected rows.
        var lit = (e.State & TreeNodeStates.Selected) != 0 || (n.Tag is TreeRow markRow && marked.Contains(markRow.Key));
        var text = ShownText(n);
        // The background covers only the text, and stops at the tree's right edge.
        var width = Math.Min(TextRenderer.MeasureText(text, font, Size.Empty, flags).Width + this.LogicalToDeviceUnits(2), Math.Max(0, tree.ClientSize.Width - e.Bounds.X));
        var box = new Rectangle(e.Bounds.X, e.Bounds.Y, width, e.Bounds.Height);
        // When the tree has no focus, a lit row uses the light control colour and keeps its normal
        // text colour.
        var back = lit ? (tree.Focused ? SystemColors.Highlight : SystemColors.ControlLight) : tree.BackColor;
        var fore = lit && tree.Focused ? SystemColors.HighlightText : n.ForeColor.IsEmpty ? tree.ForeColor : n.ForeColor;
        using (var brush = new SolidBrush(back)) e.Graphics.FillRectangle(brush, box);
        TextRenderer.DrawText(e.Graphics, text, font, box, fore, back, flags);
        // The part row at the top level also gets the close cross, with a light backing while the
        // mouse is over it.
        if (n.Tag is TreeRow top && top.Key == "part" && n.Level == 0)
        {
            var cross = CloseCross();
            if (cross.IsEmpty) return;
            if (onCross)
            {
                using var hover = new SolidBrush(Color.FromArgb(227, 230, 234));
                e.Graphics.FillRectangle(hover, cross);
            }
            crossFont ??= new Font("Segoe UI", tree.Font.SizeInPoints * 1.15f, FontStyle.Regular);
            TextRenderer.DrawText(e.Graphics, "×", crossFont, cross, onCross ? Color.FromArgb(32, 32, 32) : Color.FromArgb(112, 112, 112),
                TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
        }
    }

    private static string Ellipsis(string text, Font font, int room)
    {
        const TextFormatFlags flags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;
        // A binary search finds the longest prefix that fits with "…" added, measuring each try.
        // lo can end at 0, which gives "…" alone.
        if (room <= 0 || TextRenderer.MeasureText(text, font, Size.Empty, flags).Width <= room) return text;
        int lo = 0, hi = text.Length;
        while (lo < hi)
        {
            var mid = (lo + hi + 1) / 2;
            if (TextRenderer.MeasureText(text.Substring(0, mid).TrimEnd() + "…", font, Size.Empty, flags).Width <= room) lo = mid;
            else hi = mid - 1;
        }
        return text.Substring(0, lo).TrimEnd() + "…";
    }

    private void ShowRow(TreeRow r)
    {
        stepTitle.Text = r.Key == "part" ? "The part"
            : r.Key == "part:opened" ? "The project"
            : r.Key.StartsWith("body:") ? "A body of the part"
            : r.Key.StartsWith("hollow:") ? "The part, carved out of the fluid body"
            : r.Key.Contains("notice") ? "A note on the part"
            : r.Key.StartsWith("study:") ? "Study"
            : "Selected";
        HideActs();
        stepText.Text = r.Label + (string.IsNullOrEmpty(r.Tip) || r.Tip == r.Label ? "" : "\n" + r.Tip);
        stepText.ForeColor = r.Icon == "warn" ? Color.FromArgb(178, 106, 0) : r.Icon == "bad" ? Color.FromArgb(198, 40, 40) : Color.FromArgb(51, 51, 51);
        // On a boundary row while step 2 is not done and has missing items, the bottom shows step
        // 2's hint with this row's text under "Selected:". A failure here is logged and the plain
        // text stays.
        if (r.Key != null && r.Key.Contains(":bnd:") && Steps.Count > 1 && Steps[1].State != "done" && Steps[1].Missing.Count > 0 && Part != null)
        {
            try
            {
                var step = Steps[1];
                var b = SoloRefusal.ForStep(Study.Analyse(Part.Doc), 1, step.State, step.Missing);
                b.Text = $"{step.Number} {step.Title}: " + b.Text.TrimStart('•', ' ') + "\nSelected: " + stepText.Text;
                b.Why ??= string.Join("\n", step.Missing.Select(m => "• " + m));
                bottomNow = b;
                whyOpen = false;
                stepText.ForeColor = step.State == "bad" ? Color.FromArgb(198, 40, 40) : Color.FromArgb(178, 106, 0);
                ShowBottomText();
            }
            catch (Exception x)
            {
                Log.Write("bottom panel (row): " + x.Message);
            }
        }
        FitBottom();
    }

    private static string ShellFile => SoloPaths.Under(["shell.json"]);

    private int? LoadTreeWidth()
    {
        try
        {
            if (!File.Exists(ShellFile)) return null;
            var v = JsonNode.Parse(File.ReadAllText(ShellFile))?["tree_width"] as JsonValue;
            // Only an integer from 220 to 1200 is taken. Anything else, or any read or parse
            // failure, gives null and the default width.
            return v == null || !v.TryGetValue<int>(out var w) || w < 220 || w > 1200 ? null : w;
        }
        catch
        {
            return null;
        }
    }

    private void SaveTreeWidth()
    {
        try
        {
            Directory.CreateDirectory(SoloPaths.Home);
            // Saved in 96-dpi units: a column 540 device pixels wide at 144 dpi is stored as 360.
            var width = (int)Math.Round(leftCol.Width * 96d / this.DeviceDpi);
            File.WriteAllText(ShellFile, new JsonObject { ["tree_width"] = width }.ToJsonString());
        }
        catch (Exception x)
        {
            Log.Write("shell.json: " + x.Message);
        }
    }

    internal static bool IsActionRow(TreeRow? r) => r != null && (r.Key == "new" || r.Icon == "add");

    private void OnRowDoubleClick(TreeRow? r)
    {
        if (r == null || Part == null) return;
        // an action row already acted on the first click of this double-click
        if (IsActionRow(r) && actedAt.Item1 == r.Key && Environment.TickCount64 - actedAt.Item2 < SystemInformation.DoubleClickTime + 200)
        {
            // The window is the system double-click time plus 200 ms, and the stored click is
            // cleared once used.
            actedAt = default;
            return;
        }
        OnRowOpen(r);
    }

    private void OnRowOpen(TreeRow r)
    {
        if (r.Step > 0) SelectStep(r.Step - 1);
        // Rows of the part, its bodies, notices and problems only show their text; any other row
        // opens its window.
        if (r.Key == "part" || r.Key.StartsWith("part:") || r.Key.StartsWith("body:") || r.Key.StartsWith("hollow:") || r.Key.StartsWith("notice:") || r.Key.StartsWith("problem:")) return;
        OpenRowWindow(r);
    }

    // ---- the live run on the ribbon and in the bottom panel ----

    public string StepTipShown(int i) => stepTips.GetToolTip(stepButtons[i]);

    /// <summary>
    /// Gives the status text while a run tip is shown, else null.
    /// </summary>
    public string? LiveRunLine => shownRunTip != null ? status.Text : null;

    public void ShowLiveRun()
    {
        // Does nothing unless there are at least five step buttons, the fifth being Run.
        if (stepButtons.Count <= 4) return;
        var runButton = stepButtons[4];
        RunState? run = null;
        try { run = Part == null ? null : SoloWindows.RunStateOf(Part); }
        catch (Exception x) { Log.Write("live run: " + x.Message); }
        // A pending run changes nothing yet.
        if (run != null && run.Pending) return;
        // The window refreshes only when status, phase, stop request or tenths of progress change.
        // Both keys being null is the quiet start with no run.
        var treeKey = run == null ? null : $"{run.Status}|{run.Phase}|{run.StopRequested}|{run.Tenths}";
        if (treeKey != shownTreeKey)
        {
            var quiet = shownTreeKey == null && treeKey == null;
            shownTreeKey = treeKey;
            if (!quiet) Refresh2();
        }
        LiveTreeRow(run);
        // While step 4 is shown, the bottom follows a mesh being made. When the mesh ends, the
        // step's normal text comes back.
        if (selectedStep == 3 && Part != null)
        {
            var mesh = MeshMaking(run);
            if (mesh != null) MeshStepText(mesh);
            else if (meshShown) SelectStep(3);
        }
        if (run != null && run.Live)
        {
            // A run in a new folder makes the window follow it: step 5 is selected even if the
            // user had chosen another step.
            if (run.Folder != liveSeen)
            {
                liveSeen = run.Folder;
                userChoseStep = false;
                runFollow = true;
                SelectStep(4);
            }
            else if (selectedStep == 4) LiveStepText(run);
            // The run button's ring image is redrawn only when its state or tenths change.
            var ring = (run.IconState, run.Tenths);
            if (!shownRing.HasValue || shownRing.Value != ring)
            {
                shownRing = ring;
                runButton.Image = RingImage(ring);
                runButton.Ring = ring;
            }
            var tip = run.Line + (run.Verdict.Item1 == "unsteady" ? "\n≈ Transient flow detected: the run window offers a transient simulation." : "") + "\nClick for the run window (progress, Stop).";
            if (shownRunTip != tip)
            {
                shownRunTip = tip;
                stepTips.SetToolTip(runButton, tip);
            }
            // Unless an app status holds the line, the status shows the run line. When the bottom
            // already shows that line, a leftover run line in the status is replaced by the part's
            // name.
            if (statusBeforeApp == null)
            {
                var line = "5 Run · " + run.Line;
                if (!BottomShowsRun(run))
                {
                    if (status.Text != line) status.Text = line;
                }
                else if (status.Text.StartsWith("5 Run · "))
                {
                    status.Text = Part?.DisplayName ?? "";
                }
            }
        }
        else if (shownRing.HasValue || shownRunTip != null)
        {
            // Once no run is live, following stops, the ring and the run tip go, and the run
            // button gets its step tip back.
            if (runFollow)
            {
                runFollow = false;
                if (!userChoseStep) SelectStep(selectedStep);
            }
            shownRing = null;
            shownRunTip = null;
            stepTips.SetToolTip(runButton, StepTips[4]);
            UpdateStepButtons();
        }
    }

    private static Image RingImage((string, int) k) => Icons.RingBitmap(k.Item1, k.Item2, 16);

    /// <summary>
    /// True when the bottom text is exactly the run's timed line, or its plain line when there is
    /// no timed line.
    /// </summary>
    private bool BottomShowsRun(RunState? r) => r != null && stepText.Text == (r.TimedLine ?? r.Line ?? "");

    private RunState? MeshMaking(RunState? run)
    {
        if (Part == null) return null;
        // A live run in its meshing phase counts as the mesh being made. Otherwise the mesh job
        // recorded on the document counts if it is live and not pending.
        if (run != null && run.Live && !run.IsMesh && run.Phase == "meshing") return run;
        try
        {
            var folder = Store.ReadMeshJob(Part.Doc).Item1;
            if (folder != null)
            {
                var mesh = RunState.Read(folder);
                if (mesh.Live && !mesh.Pending) return mesh;
            }
        }
        catch (Exception x)
        {
            Log.Write("bottom panel mesh: " + x.Message);
        }
        return null;
    }

    private void MeshStepText(RunState m, bool fit = true)
    {
        meshShown = true;
        // Steps[3] is step 4; the title says the mesh is being made, and the text is the job's
        // timed line.
        var title = $"{Steps[3].Number} {Steps[3].Title}: the mesh is being made";
        var text = m.TimedLine ?? m.Line ?? "";
        if (stepTitle.Text != title) stepTitle.Text = title;
        if (bottomNow != null) HideActs();
        if (stepText.Text != text)
        {
            stepText.Text = text;
            stepText.ForeColor = Color.FromArgb(51, 51, 51);
            if (fit) FitBottom();
        }
    }

    private void LiveTreeRow(RunState? r)
    {
        // Updates the label of the tree row of the document's last run, but only when that run's
        // folder is the live one. Row keys end in ":run" plus the run number.
        if (r == null || !r.Live || Part == null) return;
        try
        {
            var last = Studies.LastRun(Part.Doc, null);
            if (last == null || !string.Equals(Path.GetFullPath(last.JobFolder ?? ""), Path.GetFullPath(r.Folder ?? ""), StringComparison.OrdinalIgnoreCase)) return;
            foreach (var n in AllNodes(tree.Nodes))
            {
                if (n.Tag is TreeRow row && row.Key != null && row.Key.EndsWith(":run" + last.N))
                {
                    var label = SoloOneSource.TreeLabelNow(row.Label, r);
                    if (label != row.Label)
                    {
                        row.Label = label;
                        n.Text = label;
                        n.ToolTipText = TreeTip(row);
                    }
                }
            }
        }
        catch (Exception x)
        {
            Log.Write("tree run row: " + x.Message);
        }
    }

    // ---- the bottom step panel ----

    private void UpdateStepButtons()
    {
        for (var i = 0; i < stepButtons.Count; i++)
        {
            var b = stepButtons[i];
            var state = i < Steps.Count ? Steps[i].State : "todo";
            // Step 6 shows "later" while it is still to do, and the run button shows the ring
            // while a run is shown. The Tag holds number, title and state, or "no part", for
            // StepButtonTexts.
            var icon = Known(i < Steps.Count && i == 5 && state == "todo" ? "later" : state);
            var ringed = i == 4 && shownRing.HasValue;
            b.Image = ringed ? RingImage(shownRing!.Value) : icons.Images[icon];
            b.Mark = Part == null ? null : icon;
            b.Ring = ringed ? shownRing : null;
            b.Enabled = Part != null;
            b.Tag = $"{i + 1} {StepsModel.Titles[i]} [{(Part == null ? "no part" : state)}]";
            b.Active = i == selectedStep && Part != null;
        }
    }

    private void SelectStep(int i)
    {
        // An index outside 0..Steps.Count−1 is ignored.
        if (Steps.Count == 0 || i < 0 || i >= Steps.Count) return;
        selectedStep = i;
        var s = Steps[i];
        stepTitle.Text = $"{s.Number} {s.Title}: " + StateWords(s.State);
        var running = false;
        // For a done step before Run, the text says a running job uses this set-up, so a change
        // here counts only for the next run.
        if (s.State == "done" && i < 4 && Part != null)
        {
            try { running = SoloWindows.RunStateOf(Part)?.Live ?? false; } catch { }
        }
        HideActs();
        if (s.State == "done")
        {
            stepText.Text = running ? "Nothing is missing here. A run is going on this set-up: a change here counts for the next run." : "Nothing is missing here.";
        }
        else
        {
            Study? study = null;
            try
            {
                // The study is analysed only when something is missing, and only for the hint
                // builder.
                if (Part != null && s.Missing.Count > 0) study = Study.Analyse(Part.Doc);
            }
            catch (Exception x)
            {
                Log.Write("bottom panel: " + x.Message);
            }
            bottomNow = SoloRefusal.ForStep(study, i, s.State, s.Missing);
            whyOpen = false;
            ShowBottomText();
        }
        stepText.ForeColor = s.State == "bad" ? Color.FromArgb(198, 40, 40) : s.State == "warn" ? Color.FromArgb(178, 106, 0) : Color.FromArgb(51, 51, 51);
        meshShown = false;
        // On Run, a live run that isn't pending replaces the text with its line; on Mesh, a mesh
        // being made does the same. Both skip their own fit, because FitBottom runs at the end.
        if (i == 4 && Part != null)
        {
            try
            {
                var run = SoloWindows.RunStateOf(Part);
                if (run != null && run.Live && !run.Pending) LiveStepText(run, false);
            }
            catch { }
        }
        if (i == 3 && Part != null)
        {
            try
            {
                var run = SoloWindows.RunStateOf(Part);
                var mesh = MeshMaking(run != null && !run.Pending ? run : null);
                if (mesh != null) MeshStepText(mesh, false);
            }
            catch { }
        }
        UpdateStepButtons();
        FitBottom();
    }

    private void HideActs()
    {
        // Clears the hint, so a later ShowBottomText has nothing to show.
        bottomNow = null;
        whyOpen = false;
        stepActs.Visible = false;
    }

    private void ShowBottomText()
    {
        var b = bottomNow;
        if (b == null) { HideActs(); return; }
        // Shows the hint's Why text while Why is open, else the hint's own text. The fix button
        // and the Why link appear only when the hint has them.
        stepText.Text = whyOpen && b.Why != null ? b.Why : b.Text;
        stepFix.Visible = b.FixText != null;
        stepFix.Text = b.FixText ?? "";
        stepFix.AccessibleName = b.FixText;
        stepWhy.Visible = b.Why != null;
        stepWhy.Text = whyOpen ? "Why? ▾" : "Why?";
        DockFirst.Show(stepActs, b.FixText != null || b.Why != null);
        FitBottom();
    }

    private void BottomFix()
    {
        var b = bottomNow;
        if (b == null || Part == null) return;
        try
        {
            // A switch hint runs its fix directly. Otherwise a fix step opens that step's window,
            // whose opener refreshes, so the method returns early.
            if (b.Switch) SoloWindows.SwitchFix(Part, Part.Doc)();
            else if (b.FixStep > 0)
            {
                OpenStepWindow(b.FixStep);
                return;
            }
        }
        catch (Exception x)
        {
            Log.Write("bottom panel fix: " + x);
            SetStatus("We could not do that: " + x.Message);
        }
        Refresh2();
    }

    internal Button? BottomFixForTest => bottomNow?.FixText == null ? null : stepFix;
    internal LinkLabel? BottomWhyForTest => bottomNow?.Why == null ? null : stepWhy;

    private void LiveStepText(RunState r, bool fit = true)
    {
        var text = r.TimedLine ?? r.Line ?? "";
        var head = text.Split(new[] { " · " }, StringSplitOptions.None)[0].Trim();
        // The title takes the text up to the first " · " and lowers its first letter: "Iterating ·
        // 40 %" gives "…: iterating". An empty head gives "running".
        var title = $"{Steps[4].Number} {Steps[4].Title}: " + (head.Length != 0 ? char.ToLowerInvariant(head[0]) + head.Substring(1) : "running");
        if (stepTitle.Text != title) stepTitle.Text = title;
        if (bottomNow != null) HideActs();
        if (stepText.Text != text)
        {
            stepText.Text = text;
            stepText.ForeColor = Color.FromArgb(51, 51, 51);
            if (fit) FitBottom();
        }
    }

    internal void SelectStepForTest(int n)
    {
        // The step is marked as the user's choice, so Refresh2 keeps it selected.
        userChoseStep = true;
        SelectStep(n);
    }

    internal string? PickTipForTest => pickTip?.GetToolTip(pickText) is { Length: > 0 } tip ? tip : null;

    internal (string, string) BottomForTest => (stepTitle.Text, stepText.Text);

    public static string StateWords(string state) => state switch
    {
        "done" => "done",
        "sug" => "filled in with our suggestion; check it and confirm",
        "warn" => "usable, with something unusual to know",
        "bad" => "needs a fix before a run",
        "later" => "after the first run",
        _ => "to do"
    };

    // ---- the 3D view ----

    private ViewerHost? EnsureViewer() => viewer ?? Wire(new ViewerHost(viewerArea, this));

    internal async Task<ViewerHost> AttachViewerForTestAsync()
    {
        var v = Wire(new ViewerHost(viewerArea, this, false));
        if (Part != null) await v.LoadPartAsync(Part, false);
        return v;
    }

    // ---- the band: one window at a time ----

    private IEnumerable<RibbonButton> WindowButtons() =>
        stepButtons.Concat(resultButtons.Cast<RibbonButton>()).Concat(new[] { aiBtn, tutorBtn, exploreBtn, settingsBtn });

    /// <summary>
    /// Lets one band window be open at a time. The open windows are asked to close, newest first,
    /// and then the opener runs.
    /// </summary>
    internal void BandClick(string role, Action open)
    {
        // A click while a switch is running is dropped, not queued.
        if (switching)
        {
            Log.Write("switch: " + role + ": clicked while a switch runs, not taken");
            return;
        }
        switching = true;
        try
        {
            // A pending pick ends as if Esc were pressed, and the view's tool ends too.
            if (Part?.PendingPick != null)
            {
                Log.Write("switch: the waiting pick in the 3D view ended first (as Esc)");
                Part.CancelPick();
            }
            try { viewer?.EndPick(); }
            catch (Exception x) { Log.Write("switch: end the view's tool: " + x.Message); }
            var windows = SoloSwitch.Open();
            var same = windows.Any(f => SoloSwitch.RoleOf(f) == role);
            // Clicking the button of a window that is already open only closes the open windows;
            // target is null then.
            var target = same ? null : role;
            // For Report and 6 Post-processing, the post window is not asked to close.
            var post = target == "Report" || target == "6 Post-processing";
            foreach (var f in Enumerable.Reverse(windows).Where(f => !post || f is not PostWindow).ToList())
            {
                // The first window that refuses stops the switch and is brought to the front; the
                // status says why the target didn't open.
                if (SoloSwitch.Take(f, target)) continue;
                var name = SoloSwitch.RoleOf(f) ?? SoloBrand.Bare(f.Text);
                if (!f.IsDisposed)
                {
                    try { Ui.Front(f); } catch { }
                }
                SetStatus(target != null
                    ? name + " stays open: its change is not taken yet (it says why), so " + target + " did not open."
                    : name + " stays open: its change is not taken yet (it says why).");
                OnBandWindows();
                return;
            }
            if (target == null)
            {
                if (Part != null) Refresh2();
                OnBandWindows();
                return;
            }
            // While a modal window is open, the opener is stored, and Drain runs it later.
            if (SoloSwitch.Modal != null)
            {
                SoloSwitch.SetPending(role, open);
                return;
            }
        }
        finally
        {
            switching = false;
        }
        // The opener runs after the guard is reset, then any pending switch drains and the band
        // buttons light up.
        open();
        SoloSwitch.Drain();
        OnBandWindows();
    }

    private void OnBandWindows()
    {
        if (IsDisposed || InvokeRequired) return;
        var on = SoloSwitch.OnRole();
        // Lights the button of the window now open; a fold button lights when one of its folded
        // buttons would.
        foreach (var b in WindowButtons()) b.On = on != null && NameOf(b) == on;
        resultsFold.On = resultsFold.Visible && on != null && resultButtons.Any(b => NameOf(b) == on);
        helpFold.On = helpFold.Visible && on != null && new Control[] { aiBtn, tutorBtn, exploreBtn }.Any(b => NameOf(b) == on);
        BandOn = on;
    }

    private static string NameOf(Control b) => b.AccessibleName ?? b.Text;

    internal string? BandOn { get; private set; }

    internal IEnumerable<string> BandOnButtons =>
        WindowButtons().Concat(new[] { resultsFold, helpFold, openBtn, partMenuBtn }).Where(b => b.On).Select(NameOf);

    private void BandReach(bool on)
    {
        if (IsDisposed || !IsHandleCreated || InvokeRequired) return;
        // While a modal window is open, every main-window control except the ribbon is disabled,
        // along with the Open, part menu and up controls. The window itself stays enabled, so the
        // band still takes clicks. Off enables them again.
        reaching = on;
        foreach (Control c in Controls)
            if (!ReferenceEquals(c, ribbon) && c.IsHandleCreated) EnableWindow(c.Handle, !on);
        foreach (var c in new Control[] { openBtn, partMenuBtn, upPanel })
            if (c.IsHandleCreated) EnableWindow(c.Handle, !on);
        if (on) EnableWindow(Handle, true);
        Log.Write(on ? "switch: the band takes clicks while " + SoloBrand.Bare(SoloSwitch.Modal?.Text ?? "a window") + " is open" : "switch: the main window as before");
        // A main-window close asked for during the modal runs once the band is released.
        if (!on && closeAfterModal)
        {
            closeAfterModal = false;
            Log.Write("close: the main window closes");
            BeginInvoke(Close);
        }
    }

    internal (bool, bool, bool, bool, bool) ReachForTest =>
        (IsWindowEnabled(Handle), IsWindowEnabled(ribbon.Handle), IsWindowEnabled(leftCol.Handle), IsWindowEnabled(viewerArea.Handle), IsWindowEnabled(openBtn.Handle));

    private bool BandKey(KeyEventArgs e)
    {
        // While the band reaches past a modal window, Esc clicks that window's Cancel button or
        // closes it. Enter and Space return true without marking the key handled. Every other key
        // is swallowed.
        if (!reaching || SoloSwitch.Modal is not { } modal) return false;
        if (e.KeyCode == Keys.Escape)
        {
            if (modal.CancelButton is { } cancel) cancel.PerformClick();
            else modal.Close();
            Log.Write("switch: Esc on the main window: " + SoloBrand.Bare(modal.Text) + "'s Cancel");
        }
        else if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Space)
        {
            return true;
        }
        e.Handled = true;
        e.SuppressKeyPress = true;
        return true;
    }

    private void BandTab(bool back)
    {
        var buttons = WindowButtons().Where(b => b.Visible && b.Enabled).ToList();
        if (buttons.Count == 0) return;
        var at = buttons.FindIndex(b => b.Focused);
        // Focus cycles through the visible, enabled band buttons, and back goes the other way:
        // with 5 buttons and focus on the first, back gives (0 + 4) % 5 = 4.
        var next = at < 0 ? 0 : (at + (back ? buttons.Count - 1 : 1)) % buttons.Count;
        buttons[next].Focus();
    }

    internal bool EscToEditor()
    {
        try
        {
            var editor = BoundaryWindow.Current;
            if (editor == null || editor.IsDisposed || !editor.Visible) return false;
            // Hands Esc to an open, visible boundary editor; false when there is none, or when it
            // fails.
            var done = editor.SoloEscape();
            if (done) Log.Write("esc: the boundary editor cancelled from the main window or the 3D view");
            return done;
        }
        catch (Exception x)
        {
            Log.Write("esc: " + x.Message);
            return false;
        }
    }

    private ViewerHost Wire(ViewerHost v)
    {
        viewer = v;
        // Faces selected in the view become the part's selection, which raises SelectionChanged.
        viewer.SelectionReported += faces => Part?.SetSelection(faces);
        viewer.EscapePressed += () =>
        {
            // Esc in the view ends a pending pick first; otherwise it goes to the boundary editor.
            if (Part?.PendingPick != null) { Part.CancelPick(); return; }
            EscToEditor();
        };
        viewer.ClosePartPressed += () =>
        {
            // These view events are posted to the UI thread while the window is shown. Close part
            // falls back to a direct call; the menu and face events do nothing then.
            if (IsHandleCreated && Visible) BeginInvoke(() => ClosePart());
            else ClosePart();
        };
        viewer.RightClicked += face =>
        {
            if (IsHandleCreated && Visible) BeginInvoke(() => FaceMenu(face));
        };
        viewer.FaceOpened += face =>
        {
            if (IsHandleCreated && Visible) BeginInvoke(() => OpenFaceWindow(face));
        };
        viewer.PartShown += () =>
        {
            // Once the view has shown the part, visibility, a non-default up and the colours are
            // pushed again, and an open in progress takes its second timing.
            OnVisibilityChanged(this, EventArgs.Empty);
            if (Part != null && Part.UpAxis != "+Z") viewer.SetUp(Part.UpAxis);
            if (State != null)
            {
                viewer.ShowTagLooks(State.Colours);
                viewer.ShowVeils(State.Veils);
            }
            if (openClock.IsRunning)
            {
                openClock.Stop();
                LastOpenSeconds = (LastOpenSeconds.Item1, openClock.Elapsed.TotalSeconds);
                OpenTimed("shown", openClock.Elapsed.TotalSeconds);
            }
        };
        return viewer;
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        Ui.Owner = this;
        SoloDpi.Apply(this.DeviceDpi);
        FontChanged += (_, _) => SoloDpi.Apply(this.DeviceDpi); // Mono has no DpiChanged; a DPI change rescales the font
        // The one-second queue tick starts only when jobs may be sent.
        if (SoloWindows.SendJobs) queueTick.Start();
        else Log.Write("queue: not watched (CALSAVEL_NO_JOBS=1): no run, measurement or AI answer starts from this app");
        // With a part already open, the view loads it; otherwise the viewer is created and the
        // start card kept in front.
        if (Part != null)
        {
            EnsureViewer()?.LoadPartAsync(Part);
        }
        else
        {
            EnsureViewer();
            emptyPanel.BringToFront();
        }
        // The geometry server is started in the background unless CALSAVEL_NO_PREWARM=1. A failure
        // is only logged.
        if (Environment.GetEnvironmentVariable("CALSAVEL_NO_PREWARM") != "1") _ = WarmAsync();
    }

    private async Task WarmAsync()
    {
        // A "hello" call starts the geometry server; a failure is only logged.
        try { await Geo.CallAsync("hello", null); }
        catch (Exception x) { Log.Write("geometry server warm start: " + x.Message); }
    }

    /// <summary>
    /// Seconds to read the last opened file and seconds until its view showed it.
    /// </summary>
    public (double, double) LastOpenSeconds { get; private set; }

    private void OpenTimed(string what, double seconds)
    {
        try
        {
            var dir = SoloPaths.Logs;
            Directory.CreateDirectory(dir);
            // Appends one line per timing to open.log in the logs folder; any failure is ignored.
            File.AppendAllText(Path.Combine(dir, "open.log"), OpenLogLine(DateTime.UtcNow, openName, what, seconds, Environment.GetEnvironmentVariable("CALSAVEL_NO_PREWARM") != "1"));
        }
        catch { }
    }

    /// <summary>
    /// Writes the UTC time, file name, stage, seconds with three decimals and the prewarm setting.
    /// For example, name "pump.step", stage "read" and 1.5 s give "… pump.step read 1.500 s
    /// prewarm=on".
    /// </summary>
    internal static string OpenLogLine(DateTime utc, string? name, string what, double s, bool prewarm) =>
        FormattableString.Invariant($"{utc:u} {name} {what} {s:0.000} s prewarm={(prewarm ? "on" : "off")}\n");

    /// <summary>
    /// One decimal: 2.46 seconds reads "read in 2.5 s".
    /// </summary>
    internal static string ReadIn(double seconds) => "read in " + Fmt.F(seconds, "0.0") + " s";

    // ---- icons ----

    private static string Known(string? icon) => icon != null && IconNames.Contains(icon) ? icon : "todo";

    internal static string TreeImageKey(string? icon) => IsColour(icon) ? icon! : Known(icon);

    /// <summary>
    /// True only for "col_" followed by six hex digits, ten characters in all.
    /// </summary>
    internal static bool IsColour(string? icon) =>
        icon != null && icon.Length == 10 && icon.StartsWith("col_", StringComparison.Ordinal) && icon.Substring(4).All(Uri.IsHexDigit);

    internal static Bitmap MarkBitmap(string k, int s)
    {
        lock (marks)
        {
            // Draws the bitmap on first request under the lock and returns the cached one after
            // that.
            if (!marks.TryGetValue((k, s), out var b)) marks[(k, s)] = b = DrawIcon(TreeImageKey(k), s);
            return b;
        }
    }

    /// <summary>
    /// Draws one icon key into an s by s bitmap with antialiasing. A colour key draws a filled
    /// square with a darker border; an unknown key that is not a colour gives an empty bitmap.
    /// </summary>
    private static Bitmap DrawIcon(string k, int s)
    {
        var b = new Bitmap(s, s);
        using var g = Graphics.FromImage(b);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Shapes sit in a square inset one pixel, and two pixels smaller than the bitmap.
        var r = new Rectangle(1, 1, s - 3, s - 3);
        var green = Color.FromArgb(46, 125, 50);
        var amber = Color.FromArgb(245, 158, 11);
        var red = Color.FromArgb(198, 40, 40);
        var blue = Color.FromArgb(30, 111, 217);
        var grey = Color.FromArgb(158, 158, 158);
        var slate = Color.FromArgb(69, 90, 100);
        // The glyph font scales with the size: 55% of s, in pixels.
        using var f = new Font("Segoe UI", s * 0.55f, FontStyle.Bold, GraphicsUnit.Pixel);
        var c = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        void Disc(Color col, string ch)
        {
            using var brush = new SolidBrush(col);
            g.FillEllipse(brush, r);
            g.DrawString(ch, f, Brushes.White, new RectangleF(0f, 0f, s, s), c);
        }
        void Ring(Color col, float w)
        {
            using var pen = new Pen(col, w);
            g.DrawEllipse(pen, r);
        }
        switch (k)
        {
            case "done":
                Disc(green, "✓");
                break;
            case "sug":
                Ring(grey, 1.6f);
                g.DrawEllipse(new Pen(grey, 1.2f), new Rectangle(4, 4, s - 9, s - 9));
                break;
            case "warn":
                using (var brush = new SolidBrush(amber))
                    g.FillPolygon(brush, [new PointF(s / 2f, 1f), new PointF(s - 1, s - 2), new PointF(1f, s - 2)]);
                g.DrawString("!", f, Brushes.White, new RectangleF(0f, 2f, s, s), c);
                break;
            case "bad":
                Disc(red, "✗");
                break;
            case "todo":
                Disc(blue, "?");
                break;
            case "later":
                Ring(grey, 1.6f);
                break;
            case "add":
                Disc(slate, "+");
                break;
            case "study":
                using (var brush = new SolidBrush(slate))
                    g.FillRectangle(brush, 2, 3, s - 5, s - 6);
                break;
            case "part":
                using (var brush = new SolidBrush(Color.FromArgb(120, 144, 156)))
                    g.FillPolygon(brush, [new PointF(s / 2f, 1f), new PointF(s - 2, s / 3f), new PointF(s - 2, s - 4), new PointF(s / 2f, s - 1), new PointF(2f, s - 4), new PointF(2f, s / 3f)]);
                break;
            case "body":
                using (var brush = new SolidBrush(Color.FromArgb(176, 190, 197)))
                    g.FillRectangle(brush, 3, 3, s - 7, s - 7);
                break;
            case "notice":
                Disc(Color.FromArgb(96, 125, 139), "i");
                break;
            case "run":
                Disc(blue, "▶");
                break;
            default:
                if (IsColour(k))
                {
                    // The six hex digits give the RGB value, and the top byte is set to full
                    // alpha.
                    var col = Color.FromArgb(System.Convert.ToInt32(k.Substring(4), 16) | unchecked((int)0xFF000000));
                    using (var brush = new SolidBrush(col)) g.FillRectangle(brush, 2, 2, s - 5, s - 5);
                    using (var pen = new Pen(ControlPaint.Dark(col, 0.2f), 1f)) g.DrawRectangle(pen, 2, 2, s - 5, s - 5);
                }
                break;
        }
        return b;
    }
}
