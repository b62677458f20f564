/*
 * Runs one mesh window per part: the user picks a mesh level and starts a mesh job, and the window
 * follows that job until it ends. The static Current holds the open window, and Open either reuses
 * it or closes another part's window first. Stage moves from settings to checking while the host
 * checks and sends the job, to generating while the job is live, then back to settings. A
 * one-second timer calls Follow, which reads the job's RunState from its folder, reports the end
 * to the host and resets which controls are enabled. Every Host delegate is optional and is
 * invoked with ?.
 */
using Calsavel.CadShape;

namespace Calsavel;

/// <summary>Step 4: the mesh window. The level (a named fineness or a cell count on the slider),
/// the rounded-edges and wall-layers choices, and Generate mesh, which sends the mesh job through
/// the host and follows it until the engine ends it.</summary>
public sealed class MeshWindow : PanelForm
{
    /// <summary>What the window asks of the part: the keeps, the check and the job.</summary>
    public sealed class Host
    {
        public Action<string> Keep;
        public Action<string, bool> KeepRounded;
        /// <summary>
        /// This window passes the wall-layers count and sim.YPlus, with null for the dictionary.
        /// </summary>
        public Action<int, double, Dictionary<SurfaceBody, int>> KeepMore;
        public Func<string, bool> CanGenerate;
        public Func<string, Action<string, double>, string> Generate;   // the mesh job's folder, or null
        public Action<string> Cancel;
        public Action Back, Next, Changed, HideOnPart;
        public Func<string, string> ShowOnPart, Inspect;               // null, or why it could not
        public Func<bool> Shown;
        /// <summary>
        /// Follow calls this once a job it was following stops being live.
        /// </summary>
        public Action<string, RunState> Ended;
    }

    /// <summary>
    /// Only OnFormClosed clears this, and only while it still points to the window being closed, so
    /// an older window closing late cannot clear a newer one.
    /// </summary>
    public static MeshWindow Current { get; private set; }
    public static bool IsOpen => Current != null && !Current.IsDisposed;

    /// <summary>"settings", "checking" (the set-up check before sending) or "generating" (a live job).</summary>
    public string Stage { get; private set; } = "settings";
    public bool Generating => Stage == "generating";

    readonly PartDocument doc;
    readonly Host host;
    readonly Study study;
    readonly SimSettings sim;
    string level, folder;
    /// <summary>
    /// This flag is true while the code sets the slider, the rounded box or the on-part box itself,
    /// so their change handlers do not send those values back to the host.
    /// </summary>
    bool setting;
    readonly Label levelText = new() { AutoSize = true }, stageText = new() { AutoSize = true, MaximumSize = new Size(420, 0) };
    readonly TrackBar slider = new() { Minimum = 0, TickStyle = TickStyle.None, Width = 420, AccessibleName = "the cells slider" };
    readonly CheckBox rounded = new() { AutoSize = true };
    readonly NumericUpDown layers = new() { Minimum = 0, Maximum = 20, Width = 60 };
    readonly CheckBox onPart = new() { Text = "Show the mesh on the part", AutoSize = true };
    readonly Button generate = new() { Text = "Generate mesh", AutoSize = true }, meshRun = new() { Text = "Mesh and run", AutoSize = true },
        cancel = new() { Text = "Cancel", AutoSize = true }, back = new() { Text = "Back", AutoSize = true },
        next = new() { Text = "Next", AutoSize = true }, inspect = new() { Text = "Inspect mesh", AutoSize = true };
    readonly FlowLayoutPanel named = new() { AutoSize = true, WrapContents = false };   // one row: a wrapped row is not counted in the window's size under Mono
    readonly System.Windows.Forms.Timer timer = new() { Interval = 1000 };

    public static MeshWindow Open(PartDocument doc, Host host)
    {
        // For the same part, the open window is brought forward instead of opening a second one.
        if (IsOpen && ReferenceEquals(Current.doc, doc)) { Current.Activate(); return Current; }
        // Another part's window keeps its level and closes without cancelling its job (stop is
        // false).
        if (IsOpen) Current.SoloKeepAndClose(false);                     // another part's mesh window
        var w = new MeshWindow(doc, host);
        Current = w;
        w.Show();
        return w;
    }

    MeshWindow(PartDocument doc, Host host)
    {
        this.doc = doc; this.host = host;
        Text = "4 Mesh"; StartPosition = FormStartPosition.CenterScreen; AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink; FormBorderStyle = FormBorderStyle.FixedToolWindow;
        // If analysis fails, study stays null, and ShowLevel then shows only the level's plain
        // text.
        try { study = Study.Analyse(doc); } catch (Exception e) { Log.Write("4 Mesh: " + e.Message); }
        sim = Store.ReadSim(doc) ?? new SimSettings();
        // A level handed over for this opening takes precedence over the remembered one.
        level = SoloMemory.TakeOpenAt(doc) ?? SoloMemory.Level(doc);
        var (job, _, _) = Store.ReadMeshJob(doc);
        folder = job;
        // When the window reopens while the last job still runs, it follows that job instead of
        // offering Generate.
        if (folder != null && RunState.Read(folder).Live) Stage = "generating";

        var flow = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Padding = new Padding(12), WrapContents = false };
        foreach (var m in Job.Marks)
        {
            var b = new Button { Text = m.Level, AutoSize = true };
            if (SoloFreeCells.Segment(study, sim, m.Level) is { } full) b.Text += "\n" + full;   // Free: "Full version: about N cells"
            b.Click += (_, _) => SoloSetLevel(m.Level);
            named.Controls.Add(b);
        }
        // Below 1M cells the slider steps by 10k, above by 100k: the steps Job.LevelFor rounds to.
        slider.Maximum = Math.Max(1, SliderOf(Job.MaxCells));
        // Slider moves go through CellsOf and Job.LevelFor, so the slider snaps to a level. The
        // setting guard stops SoloSetLevel's own slider write from looping back here.
        slider.ValueChanged += (_, _) => { if (!setting) SoloSetLevel(Job.LevelFor(CellsOf(slider.Value))); };
        var more = new FlowLayoutPanel { AutoSize = true };
        more.Controls.Add(new Label { Text = "Wall layers", AutoSize = true, Margin = new Padding(3, 6, 3, 3) });
        more.Controls.Add(layers);
        // The value is clamped to the control's 0–20 range and set before ValueChanged is hooked,
        // so opening the window reports nothing to the host.
        layers.Value = Math.Max(0, Math.Min(20, sim.Layers));
        layers.ValueChanged += (_, _) => { host.KeepMore?.Invoke((int)layers.Value, sim.YPlus, null); host.Changed?.Invoke(); };
        rounded.CheckedChanged += (_, _) => { if (!setting) { host.KeepRounded?.Invoke(level, rounded.Checked); ShowLevel(); } };
        // The box is ticked before its handler is hooked, so opening the window does not call
        // ShowOnPart.
        onPart.Checked = host.Shown?.Invoke() == true;
        onPart.CheckedChanged += (_, _) =>
        {
            if (setting) return;
            if (!onPart.Checked) { host.HideOnPart?.Invoke(); return; }
            var why = host.ShowOnPart?.Invoke(folder);
            // When the host refuses, the reason is shown and the box is unticked under setting, so
            // HideOnPart is not called.
            if (why != null) { stageText.Text = why; setting = true; onPart.Checked = false; setting = false; }
        };
        var buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        buttons.Controls.AddRange(new Control[] { back, generate, meshRun, cancel, inspect, next });
        generate.Click += (_, _) => Generate();
        meshRun.Click += (_, _) => { host.Keep?.Invoke(level); host.Next?.Invoke(); };
        // The Cancel button does a different job in each stage: during checking it sets
        // Work.CancelAsked, during generating it cancels the job, and in settings it closes the
        // window.
        cancel.Click += (_, _) => { if (Stage == "checking") Work.CancelAsked = true; else if (Generating) CancelJob(); else Close(); };
        inspect.Click += (_, _) => { var why = host.Inspect?.Invoke(folder); if (why != null) stageText.Text = why; };
        // Back and Next keep the chosen level with the host before moving on.
        back.Click += (_, _) => { host.Keep?.Invoke(level); host.Back?.Invoke(); };
        next.Click += (_, _) => { host.Keep?.Invoke(level); host.Next?.Invoke(); };
        flow.Controls.AddRange(new Control[] { new Label { Text = "Mesh fineness", AutoSize = true }, named });
        if (SoloPlan.IsFree) SoloFreeCells.AddNote(flow, SoloFreeCells.LevelLine, SoloFreeCells.LevelWhy, 420, "Free mesh levels: Why?");
        flow.Controls.AddRange(new Control[] { slider, levelText, rounded, more, onPart, stageText, buttons });
        Controls.Add(flow);
        timer.Tick += (_, _) => Follow();
        timer.Start();
        SoloSetLevel(level);
        // SoloSetLevel and Follow fill the level and status lines right away instead of waiting
        // for the first tick.
        Follow();
    }

    /// <summary>
    /// The slider steps by 10k cells up to 1M cells and by 100k above that. For example, 480,000
    /// maps to 47 and CellsOf(47) gives 480,000 back; 2,500,000 maps to 99+15=114 and CellsOf(114)
    /// gives 2,500,000.
    /// </summary>
    static int SliderOf(long cells) => cells <= 1_000_000 ? (int)(cells / 10_000) - 1 : 99 + (int)((cells - 1_000_000) / 100_000);
    static long CellsOf(int v) => v <= 99 ? (v + 1) * 10_000L : 1_000_000 + (v - 99) * 100_000L;

    /// <summary>Shows and keeps a level on the window (the memory check's offer sets it too).</summary>
    public void SoloSetLevel(string lvl)
    {
        // A null or empty level leaves the current one unchanged.
        if (string.IsNullOrEmpty(lvl)) return;
        level = lvl;
        setting = true;
        try
        {
            // The value is clamped because TrackBar.Value throws outside Minimum..Maximum.
            slider.Value = Math.Max(slider.Minimum, Math.Min(slider.Maximum, SliderOf(Job.TargetCells(lvl))));
            // The rounded-edges choice is stored separately for each level.
            rounded.Checked = Store.ReadRounded(doc, lvl);
        }
        finally { setting = false; }
        ShowLevel();
    }

    // "Standard · about 480 k cells": the reading before " · " is the level's own words.
    void ShowLevel()
    {
        SoloMeshChoice.Set(doc, level, rounded.Checked, null);
        try
        {
            // Without a usable study there are no cell estimates, so only the level's own text is
            // shown.
            if (study == null || !study.Ok) { levelText.Text = Job.LevelText(level); return; }
            levelText.Text = SoloCells.SliderWords(level, Job.Make(study, sim, level));
            // When the study-based wording gives null, the text falls back to one built from the
            // level's target cell count.
            rounded.Text = SoloCells.RoundedText(study, sim, level, null) ?? SoloCells.RoundedText(Job.TargetCells(level));
            SoloCells.FollowTick(named, study, sim, rounded.Checked, null);
        }
        catch (Exception e) { Log.Write("4 Mesh: estimate: " + e.Message); levelText.Text = Job.LevelText(level); }
    }

    void Generate()
    {
        // The method only runs from settings, so clicks during checking or generating are ignored.
        if (Stage != "settings") return;
        // Setting the stage and calling Buttons disables editing before the host's check and send
        // run.
        Stage = "checking"; Buttons();
        string f = null;
        try
        {
            if (host.CanGenerate?.Invoke(level) == true)
                f = host.Generate?.Invoke(level, (what, frac) => { if (!IsDisposed) stageText.Text = what; });
        }
        finally
        {
            // The window can close while the host is working; in that case its state is left
            // alone.
            if (!IsDisposed)
            {
                // A failed or refused send keeps the previous folder, so the last mesh stays
                // shown.
                if (f != null) folder = f;
                Stage = f != null ? "generating" : "settings";
                host.Changed?.Invoke();
                Follow();
            }
        }
    }

    void CancelJob()
    {
        // The stage returns to settings at once, without waiting for the job's files to show it
        // stopped.
        host.Cancel?.Invoke(folder);
        Stage = "settings";
        Follow();
    }

    // The job's state from its files; an end is told to the host once.
    void Follow()
    {
        if (IsDisposed) return;
        var r = folder == null ? null : RunState.Read(folder);
        // Stage is reset before Ended is called, so the end is reported only once, even if the
        // host's handler throws.
        if (Generating && r != null && !r.Live)
        {
            Stage = "settings";
            try { host.Ended?.Invoke(folder, r); } catch (Exception e) { Log.Write("4 Mesh: ended: " + e.Message); }
        }
        // During checking, the progress text from Generate's callback is left in place.
        if (Stage != "checking") stageText.Text = r == null ? "No mesh yet." : (Generating ? "Generating: " : "Last mesh: ") + r.Line;
        Buttons();
    }

    void Buttons()
    {
        bool idle = Stage == "settings";
        generate.Enabled = meshRun.Enabled = slider.Enabled = rounded.Enabled = layers.Enabled = idle;
        named.Enabled = idle;
        cancel.Text = idle ? "Close" : Stage == "checking" ? "Cancel" : "Cancel meshing";
        // Inspect and show-on-part need an idle window and a last job whose status is "done".
        inspect.Enabled = onPart.Enabled = idle && folder != null && RunState.Read(folder).Status == "done";
    }

    /// <summary>Closes the window keeping its level; with stop, a live mesh job is cancelled first.</summary>
    public void SoloKeepAndClose(bool stop)
    {
        host.Keep?.Invoke(level);
        // The level is kept first, then a live job is cancelled only when stop is true.
        if (stop && Generating) CancelJob();
        Close();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Stopping the timer prevents Follow from running on a closed window.
        timer.Stop(); timer.Dispose();
        if (ReferenceEquals(Current, this)) Current = null;
        base.OnFormClosed(e);
    }
}
