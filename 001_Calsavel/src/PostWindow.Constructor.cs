/*
 * Builds the post-processing window in its private constructor. A left column holds the run's
 * status lines and the stage host, a right panel hosts the 3D view, and a mode bar across both
 * carries the run picker, the verdict line, and the fold, report and video buttons. The report
 * page is a single-column scrolling table holding the brief, a grid of labelled option rows, the
 * make line and the outputs made so far. Choices kept between sessions are read back from
 * UserSettings here: fold state, splitter share, report language, the anonymising flag and the
 * tick-box flags. A 1.5-second timer polls report jobs and runs a deferred ShowAhead, and the mode
 * delegate switches tabs and relabels the buttons.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
namespace Calsavel;

/// <summary>The ⑥ Post-processing window: picks a saved run of this part, checks its result,
/// explores and picks views, arranges the report and makes it.</summary>
public sealed partial class PostWindow : Form
{
    /// <summary>
    /// Grey subtitle under the heading, created hidden.
    /// </summary>
    Label headSub = new() { AutoSize = true, ForeColor = Color.FromArgb(107, 114, 128), Visible = false };
    AssumptionsBox assumeBox = new(true), assumeReport = new(true);
    FlowLayoutPanel soloSetupRev = new()
    {
        AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Visible = false,
        Margin = new(0, 0, 0, 6), Padding = new(8, 0, 8, 4)
    };
    FlowLayoutPanel soloTrust = new() // the scheme's own warnings, each with what to do about it
    {
        AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Visible = false,
        Margin = new(0, 0, 0, 6), Padding = new(8, 2, 8, 2)
    };
    List<Button> makingButtons = new();
    Button mFaces = new() { Text = "＋ Force on faces…", AutoSize = true };
    ComboBox mAbout = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = Ui.Px(230) };
    Button mCopyF = new() { Text = "Copy values", AutoSize = true };
    ListView measureList = new() { View = View.Details, FullRowSelect = true, HideSelection = false, HeaderStyle = ColumnHeaderStyle.Nonclickable, Height = Ui.Px(120), MultiSelect = true };
    Label measureNote = new() { AutoSize = true, ForeColor = Card.Grey, Margin = new(0, 2, 0, 2) };
    Label measureDetail = new() { AutoSize = true, Margin = new(0, 4, 0, 2), Font = new Font("Segoe UI", 9f) };
    Button mBoundary = new() { Text = "＋ Through a boundary…", AutoSize = true };
    Button mCut = new() { Text = "＋ Across a passage…", AutoSize = true };
    Button mBody = new() { Text = Edition.Heat ? "＋ Force / heat of a body…" : "＋ Force on a body…", AutoSize = true };
    Button mRename = new() { Text = "Rename…", AutoSize = true };
    Button mRemove = new() { Text = "Remove", AutoSize = true };
    Dictionary<string, JsonElement> measured = new();
    /// <summary>
    /// Starts as NaN rather than zero, so an unset value can be told from a real one with
    /// double.IsNaN.
    /// </summary>
    double runCp = double.NaN;
    ListView paramList = new() { View = View.Details, FullRowSelect = true, HideSelection = false, HeaderStyle = ColumnHeaderStyle.Nonclickable, Visible = false, Margin = new(0, 2, 0, 2) };
    Label paramHead = new() { AutoSize = true, Visible = false, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), Margin = new(0, Ui.Px(8), 0, 0) };
    Label paramNote = new() { AutoSize = true, Visible = false, ForeColor = Card.Grey, Margin = new(0, 0, 0, Ui.Px(6)) };
    List<RunInfo> runs = new();
    ComboBox picker = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    Label head = new() { AutoSize = true, Font = new Font("Segoe UI", 11f, FontStyle.Bold) };
    SoloVerdictLabel verdict = new() { AutoSize = true, Padding = new(8, 5, 8, 5), Margin = new(0, 4, 0, 4) };
    FlowLayoutPanel aiRev = new() { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Visible = false, Margin = new(0, 0, 0, 6), Padding = new(8, 0, 8, 4) };
    LinkLabel liveRun = new() { AutoSize = true, Visible = false, LinkColor = Color.FromArgb(30, 96, 176), Margin = new(0, 2, 0, 4) };
    Label changed = new() { AutoSize = true, ForeColor = Ui.Amber, Visible = false, Text = "The set-up has changed since this run: these are the previous set-up's results." };
    LinkLabel openDesign = new() { AutoSize = true, Visible = false, // the design this run saw, if its copy is still there, not a different one
        Text = "Open the design this run was made on (a copy kept with the run)" };
    string loadTimes = "";
    FlowLayoutPanel tiles = new()
    {
        AutoSize = true, WrapContents = true, Padding = new(0, 4, 0, 2)
    };
    TabControl tabs = new() { Dock = DockStyle.Fill };
    TextBox brief = new() { Multiline = true, ScrollBars = ScrollBars.None, Dock = DockStyle.Fill };
    FlowLayoutPanel outputs = new() { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Dock = DockStyle.Fill };
    Dictionary<string, CheckBox> formats = new();
    ComboBox lang = new() { DropDownStyle = ComboBoxStyle.DropDown };
    CheckBox anon = new() { Text = "Leave part and study names out of what is sent", AutoSize = true };
    Label aiNote = new() { AutoSize = true, ForeColor = Ui.Note }; // sets off the AI action
    Button make = new() { Text = "Make it", AutoSize = true, MinimumSize = new(Ui.Px(110), 0) };
    /// <summary>
    /// Ticks every 1.5 seconds; its handler and its start are wired at the end of the constructor.
    /// </summary>
    System.Windows.Forms.Timer timer = new() { Interval = 1500 };
    Label saveTo = new() { AutoSize = true, Padding = new(0, 4, 4, 0), ForeColor = Color.FromArgb(30, 96, 176) };
    Button changeTo = new() { Text = "Change…", AutoSize = true, Margin = new(0, 0, 4, 0) };
    LinkLabel backToDl = new() { Text = "Back to Downloads", AutoSize = true, Padding = new(0, 4, 0, 0) };
    TabPage reportPage = new("Report") { BackColor = Color.White };
    string chipText = "";
    string chipTip = "";
    string chipKey = "";
    Button alarmLine = new()
    {
        Visible = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlatStyle = FlatStyle.Flat,
        TextAlign = ContentAlignment.MiddleLeft, BackColor = Color.FromArgb(255, 243, 224), ForeColor = Color.FromArgb(122, 69, 0),
        Cursor = Cursors.Hand, Margin = new(0, 0, 0, Ui.Px(6)), Padding = new(Ui.Px(4), Ui.Px(2), Ui.Px(4), Ui.Px(2)),
        UseMnemonic = false, AccessibleName = "What the AI review asks you to check"
    };
    Panel view3dHost = new() { BackColor = Color.White };
    SoloToolTip tip = new() { ShowAlways = true };
    List<CheckBox> chipButtons = new();
    Label noVideo = new() { Text = "Videos: for flow around a part.", AutoSize = true, ForeColor = Ui.Note, Padding = new(0, 4, 0, 0), Visible = false };
    List<Label> resNotes = new();
    /// <summary>
    /// Emptied every time the run picker moves to another run.
    /// </summary>
    Dictionary<string, string> seen = new();
    TabPage resultPage = new("① Check the result") { BackColor = Color.White };
    TabPage explorePage = new("② Explore and pick") { BackColor = Color.White };
    TabPage trayPage = new("③ Arrange the report") { BackColor = Color.White };
    Panel qualityHost = new() { Dock = DockStyle.Fill };
    Label verdictLine = new() { AutoSize = true, Padding = new(6, 3, 6, 3), Margin = new(0, 4, 0, 2), Cursor = Cursors.Hand };
    ListView viewList = new() { View = View.Details, CheckBoxes = true, FullRowSelect = true, HideSelection = false, HeaderStyle = ColumnHeaderStyle.Nonclickable, Dock = DockStyle.Fill };
    ListView trayList = new() { View = View.Details, FullRowSelect = true, HideSelection = false, HeaderStyle = ColumnHeaderStyle.Nonclickable, Dock = DockStyle.Fill };
    TextBox caption = new() { Dock = DockStyle.Fill };
    TextBox outline = new() { Multiline = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, AcceptsReturn = true };
    Label exploreStatus = new() { AutoSize = true, ForeColor = Color.FromArgb(30, 96, 176), Padding = new(0, 4, 0, 0) };
    Label trayNote = new() { AutoSize = true, ForeColor = Ui.Note, Padding = new(0, 2, 0, 0) };
    /// <summary>
    /// Four columns, one for each entry of stageLabels.
    /// </summary>
    TableLayoutPanel strip = new() { Dock = DockStyle.Top, ColumnCount = 4, RowCount = 1, Height = Ui.Px(40), Margin = new(0), Padding = new(0, Ui.Px(4), 0, Ui.Px(4)), BackColor = Color.White };
    Label[] stageLabels = new Label[4];
    LinkLabel stageNote = new() { Dock = DockStyle.Top, AutoSize = true, Padding = new(Ui.Px(6), Ui.Px(4), Ui.Px(6), Ui.Px(4)), BackColor = Color.FromArgb(255, 248, 225), Visible = false };
    LinkLabel picOpen = new() { Text = "Open", AutoSize = true, Padding = new(Ui.Px(6), 4, 0, 0), Visible = false };
    LinkLabel picFolder = new() { Text = "Show in folder", AutoSize = true, Padding = new(Ui.Px(6), 4, 0, 0), Visible = false };
    Button pickBtn = new() { Text = "New cut from the part…", AutoSize = true, Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
    Button pickCancel = new() { Text = "Cancel", AutoSize = true, Visible = false };
    /// <summary>
    /// Thumbnails are 64 by 36 at 100% scaling, grown by Ui.Px, with 32-bit colour.
    /// </summary>
    ImageList thumbs = new() { ColorDepth = ColorDepth.Depth32Bit, ImageSize = new(Ui.Px(64), Ui.Px(36)) };
    PictureBox pathPic = new() { SizeMode = PictureBoxSizeMode.Zoom, Height = Ui.Px(150), Dock = DockStyle.Top, Cursor = Cursors.Hand, Visible = false, Margin = new(0, 2, 0, 4) };
    FlowLayoutPanel lookRow = new() { AutoSize = true, WrapContents = true, Margin = new(0, Ui.Px(6), 0, Ui.Px(4)) };
    List<object> looks = new();
    Dictionary<string, Sec> secs = new();
    List<int> shownIdx = new();
    /// <summary>
    /// Pending string results, each awaited through its own TaskCompletionSource under a string
    /// key.
    /// </summary>
    Dictionary<string, System.Threading.Tasks.TaskCompletionSource<string>> waiting = new();
    List<object> picked = new();
    Label pickStatus = new() { AutoSize = true, ForeColor = Color.FromArgb(30, 96, 176), Margin = new(0, Ui.Px(4), 0, 0) };
    FlowLayoutPanel planesRow = new() { AutoSize = true, WrapContents = true };
    List<CadShape.WorkPlane> planeList = new();

    /// <summary>
    /// Builds every control and hooks every handler, then restores the saved choices; nothing here
    /// shows a run until the picker's selection changes.
    /// </summary>
    private PostWindow(CadShape.Application app, CadShape.PartDocument doc)
    {
        this.app = app; this.doc = doc;
        Ui.NoMnemonics(this); // buttons here read longer labels the user typed; never a shortcut dialog
        // Disposing the window also calls ForgetStudio.
        Disposed += (_, _) => ForgetStudio();
        var opened = DateTime.UtcNow;
        // On first showing, the window records that it was opened; holding Shift offers another
        // choice, and when ChooseAnother returns true this window closes at once.
        Shown += (_, _) =>
        {
            UserSettings.Note("ReviewOpened", "6 Post-processing");
            // a failure inside must not cost the window
            try { if (ModifierKeys == Keys.Shift && ChooseAnother()) { Close(); return; } } catch { }
            // The fly-in animation plays only when PostFlyIn is set, and any failure in it is
            // swallowed.
            try { if (PostFlyIn) Ui.FlyIn(this, 360, 640); } catch { }
        };
        Text = "Calsavel: 6 Post-processing"; Font = new Font("Segoe UI", 9f);
        ShowInTaskbar = false; StartPosition = FormStartPosition.Manual; Ui.DarkCaption(this);
        BackColor = Color.White;
        // Placement is stored under the key "post": it wants 1500 by 900 and allows no less than
        // 820 by 560, both scaled by Ui.Px.
        Ui.Place(this, "post", PostFit.Want(Ui.Px(1500), Ui.Px(900)), PostFit.Min(Ui.Px(820), Ui.Px(560)));

        // FixedPanel.Panel1 keeps the left column's width when the window is resized, so the 3D
        // panel takes the change.
        split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Vertical, FixedPanel = FixedPanel.Panel1, SplitterWidth = Ui.Px(6), BackColor = Color.FromArgb(228, 232, 238) };
        split.Panel1.BackColor = Color.White; split.Panel2.BackColor = Color.White;
        var left = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new(Ui.Px(6), Ui.Px(4), Ui.Px(2), 0) };
        left.RowStyles.Add(new(SizeType.AutoSize));                 // the run line: its own height
        left.RowStyles.Add(new(SizeType.Percent, 100)); // row 1: the steps
        TableLayoutPanel top = new() { AutoSize = true, ColumnCount = 1, Dock = DockStyle.Fill };
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        row.Controls.Add(new Label { Text = "Run:", AutoSize = true, Padding = new(0, 6, 4, 0) });
        picker.AccessibleName = "Run"; picker.Width = Ui.Px(360);
        // Selection changes made while rebuilding are ignored. Otherwise seen is cleared before
        // Switch loads the chosen run, and the alarm, Arm and the look refresh follow in that
        // order.
        picker.SelectedIndexChanged += (_, _) => { if (!rebuilding) { seen.Clear(); Switch(picker.SelectedItem as RunInfo); HideAlarm(); Arm(maxSessions * 20); ShowYourLook(); } };
        row.Controls.Add(picker);
        top.Controls.Add(liveRun);
        top.Controls.Add(head); top.Controls.Add(headSub); top.Controls.Add(changed); top.Controls.Add(openDesign);
        openDesign.LinkClicked += (_, _) => { try { OpenDesignCopy(); } catch (Exception ex) { Ui.Err(this, ex.Message); } };
        left.Controls.Add(top, 0, 0);
        runRow = row; // the selector row; it moves to the mode bar below
        left.Controls.Add(StageHost(), 0, 1);
        bool lsizing = false;
        // The left panel scrolls vertically only.
        left.AutoScroll = false; left.HorizontalScroll.Maximum = 0; left.HorizontalScroll.Enabled = false; left.HorizontalScroll.Visible = false;
        left.AutoScroll = true;
        // HideDead runs on every layout pass of the left column.
        left.Layout += (_, _) => HideDead();
        // The report's column scrolls its own height.
        rep = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new(Ui.Px(6), Ui.Px(6), Ui.Px(6) + SystemInformation.VerticalScrollBarWidth, Ui.Px(6)) };
        rep.AutoScroll = false; rep.HorizontalScroll.Maximum = 0; rep.HorizontalScroll.Enabled = false; rep.HorizontalScroll.Visible = false;
        rep.AutoScroll = true;
        rep.RowStyles.Add(new(SizeType.AutoSize));                                 // the question's own height
        rep.RowStyles.Add(new(SizeType.Absolute, Ui.Px(58)));                      // the question
        rep.RowStyles.Add(new(SizeType.AutoSize));                                 // the report options
        // Two more auto-sized rows between the options and the make line.
        for (int i = 0; i < 2; i++)
            rep.RowStyles.Add(new(SizeType.AutoSize));
        rep.RowStyles.Add(new(SizeType.AutoSize));                                 // the make line, under the options
        rep.ColumnStyles.Add(new(SizeType.Percent, 100));
        rep.Controls.Add(new Label { Text = "What should the report show? The AI asks if something is unclear.", AutoSize = true, Font = new Font("Segoe UI", 10f, FontStyle.Bold), MaximumSize = new(Ui.Px(560), 0) });
        rep.Controls.Add(brief);
        SoloFree.ReportAsk(rep, brief);
        // The report's options as a grid: column zero is the row's head (Report/Add/Files/...); columns one to four are the tiles.
        chips = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 5, AutoSize = true, Padding = new(0, Ui.Px(4), 0, Ui.Px(2)), Margin = new(0) };
        chips.ColumnStyles.Add(new(SizeType.Absolute, Ui.Px(92)));
        for (int __ = 0; __ < 4; __++) chips.ColumnStyles.Add(new(SizeType.AutoSize));
        // Reset the grid state before any AddGridRow call; chipCols matches the four tile columns
        // added above.
        gridRow = 0;
        chipRows = new List<(string, List<Control>, bool)>();
        chipCols = 4;
        sizing = false;
        // Every layout pass of the report column rewraps the option grid.
        rep.Layout += (_, _) => GridRewrap();
        // ChipRow must return one of these three keys, or the lookup inside the loop throws.
        Dictionary<string, List<Control>> grid = new() { ["Report"] = new(), ["Add"] = new(), ["Videos"] = new() };
        // Each chip becomes a tick box whose Tag holds its tooltip text. It is added to
        // chipButtons before the visibility tests, so hidden boxes stay in that list.
        foreach (var (text, tip) in Chips)
        {
            CheckBox k = new() { Text = text, AutoSize = true, ForeColor = Card.Ink, Tag = tip };
            this.tip.SetToolTip(k, tip); k.CheckedChanged += (_, _) => SaveFlags(); chipButtons.Add(k);
            if (!SoloFree.ReportChip(k, this.tip)) { k.Visible = false; continue; } // a box Solo cannot render
            bool? inside = ChipInside(text);
            // A null from ChipInside means the chip applies to both cases; otherwise it shows only
            // when it matches InternalFlow.
            if (inside != null && inside.Value != InternalFlow) { k.Visible = false; continue; }
            grid[ChipRow(text)].Add(k);
        }
        // The third value is the box's starting Checked state, so PDF is the only format ticked at
        // first.
        foreach (var (name, box, flow) in new[] { ("mp4", "MP4 video", false), ("gif", "GIF", false), ("pdf", "PDF", true), ("docx", "Word", false), ("pptx", "PowerPoint", false), ("html", "HTML", false) })
            formats[name] = new CheckBox { Text = box, AutoSize = true, Checked = flow, ForeColor = Card.Ink };
        AddGridRow("Report", grid["Report"], false);
        AddGridRow("Add", grid["Add"], false);
        foreach (var cb in grid["Videos"]) cb.Visible = false; // a video is the studio's job
        // The MP4 and GIF boxes stay in formats while hidden, and their Enabled still follows the
        // make button.
        formats["mp4"].Visible = formats["gif"].Visible = false;
        AddGridRow("Files", new Control[] { formats["pdf"], formats["docx"], formats["pptx"], formats["html"] }, false);
        // DropDown style lets the user type a language that is not in the list.
        lang.Width = Ui.Px(140); lang.Items.AddRange(Languages);
        lang.Margin = new(0, Ui.Px(2), 0, Ui.Px(2)); AddGridRow("Language", new Control[] { lang }, true);
        anon.Text = "Leave part and study names out of what is sent"; anon.ForeColor = Card.Ink; anon.Margin = new(0, Ui.Px(4), 0, Ui.Px(2));
        AddGridRow("Privacy", new Control[] { anon }, true);
        saveTo.Margin = new(0, Ui.Px(4), Ui.Px(8), 0); AddGridRow("Save to", new Control[] { saveTo, changeTo, backToDl }, true);
        rep.Controls.Add(chips);
        // Each edit of the brief recomputes what is shown; the answer check is skipped while
        // negating is set.
        brief.TextChanged += (_, _) => { RecomputeShown(); if (!negating) NoteAnswerIfNo(brief.Text); };
        // Kept so the make button's enabled handler can lock the whole grid.
        chipsRef = chips;
        changeTo.Click += (_, _) => { try { ChangeSaveFolder(); } catch (Exception ex) { Ui.Err(this, ex.Message); } };
        backToDl.LinkClicked += (_, _) => { try { UseDownloads(); } catch (Exception ex) { Ui.Err(this, ex.Message); } };
        ShowSaveTo();
        mrow = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Fill, Margin = new(0, Ui.Px(6), 0, 0), Padding = new(0, Ui.Px(10), 0, 0) };
        mrow.ColumnStyles.Add(new(SizeType.Percent, 100));
        mrow.ColumnStyles.Add(new(SizeType.AutoSize));
        mrow.Paint += (_, e) => { using var pen = new Pen(Card.Mist); e.Graphics.DrawLine(pen, 0, 0, mrow.Width, 0); }; // the make line's separator
        // 'Make it' and the settings in one row
        make.FlatStyle = FlatStyle.Flat; make.BackColor = Card.Blue; make.ForeColor = Color.White; make.Font = Card.F(9.5f, FontStyle.Bold);
        make.FlatAppearance.BorderSize = 0; make.FlatAppearance.MouseOverBackColor = Card.BlueHover; make.Cursor = Cursors.Hand;
        make.Padding = new(Ui.Px(14), Ui.Px(3), Ui.Px(14), Ui.Px(3)); make.MinimumSize = new(Ui.Px(120), Ui.Px(32)); make.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        // While the make button is disabled, the option grid, the folder change and the MP4 and
        // GIF boxes are disabled with it.
        make.EnabledChanged += (_, _) => { chipsRef.Enabled = make.Enabled; changeTo.Enabled = make.Enabled; formats["mp4"].Enabled = make.Enabled; formats["gif"].Enabled = make.Enabled; };
        make.Click += (_, _) => { try { MakeIt(); } catch (Exception ex) { Ui.Err(this, ex.Message); } };
        aiNote.MaximumSize = new(Ui.Px(520), 0); aiNote.ForeColor = Card.Grey; aiNote.Margin = new(0, Ui.Px(2), Ui.Px(12), 0);
        make.Anchor = AnchorStyles.Top | AnchorStyles.Left; make.Margin = new(0, Ui.Px(8), 0, 0);
        // The AI note spans both columns of the first row, and the make button sits under it in
        // the second.
        mrow.Controls.Add(aiNote, 0, 0); mrow.SetColumnSpan(aiNote, 2);
        mrow.Controls.Add(make, 0, 1);
        // For example, if aiNote.Top sits 300 pixels below brief.Top the brief becomes 288 pixels
        // tall, and never less than 120.
        mrow.Layout += (_, _) => { brief.Height = Math.Max(120, aiNote.Top - brief.Top - 12); }; // the box takes the space its tiles leave
        rep.Controls.Add(assumeReport);
        rep.Controls.Add(mrow);
        rep.Controls.Add(Card.Caption("Made so far"));
        rep.Controls.Add(outputs);
        // Each size change of the outputs list calls Redo.
        outputs.SizeChanged += (_, _) => Redo();
        reportPage.Controls.Add(rep);
        BuildStages();
        split.Panel1.Controls.Add(left);
        view3dHost.Dock = DockStyle.Fill; view3dHost.Padding = new(0, Ui.Px(10), Ui.Px(10), Ui.Px(10));
        split.Panel2.Controls.Add(view3dHost);
        // The split is added before the mode bar; bringing it to the front later makes it dock
        // last, so it fills whatever space the top-docked bar leaves.
        base.Controls.Add(split);

        // The mode bar over both columns: the run picker, the verdict and the mode buttons.
        modeBar = new Panel { Dock = DockStyle.Top, Height = Ui.Px(44), BackColor = Color.FromArgb(244, 246, 248), Padding = new(Ui.Px(10), Ui.Px(6), Ui.Px(10), Ui.Px(6)) };
        // Hairlines along the bar's top and bottom edges.
        modeBar.Paint += (_, e) => { using var pen = new Pen(Color.FromArgb(228, 232, 238)); e.Graphics.DrawLine(pen, 0, 0, modeBar.Width, 0); e.Graphics.DrawLine(pen, 0, modeBar.Height - 1, modeBar.Width, modeBar.Height - 1); };
        fold = Card.Secondary("◀ Hide result panel");
        fold.Dock = DockStyle.Left; fold.AccessibleName = "Hide result panel"; fold.AutoSize = false; fold.Width = Ui.Px(104);
        tip.SetToolTip(fold, "Fold the left column (the results tree, or the report) away for a larger 3D view; the same button brings it back");
        var chain = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, BackColor = modeBar.BackColor, Padding = new(Ui.Px(8), 0, 0, 0) };
        runRow.Margin = new(0, Ui.Px(1), Ui.Px(10), 0);
        runRow.BackColor = modeBar.BackColor;
        // Narrower inside the bar, while its drop-down list still opens 360 pixels wide.
        picker.Width = Ui.Px(240); picker.DropDownWidth = Ui.Px(360);
        // The "Run:" label is dropped when the selector row moves into the bar.
        if (runRow.Controls.Count > 0 && runRow.Controls[0] is Label runLabel) runRow.Controls.Remove(runLabel);
        chain.Controls.Add(runRow);
        // A fixed height with AutoSize off is what lets AutoEllipsis clip the text.
        verdictLine.Margin = new(0, Ui.Px(3), 0, 0); verdictLine.AutoSize = false; verdictLine.Height = Ui.Px(RowAt100); verdictLine.TextAlign = ContentAlignment.MiddleLeft;
        verdictLine.AutoEllipsis = true; // a long one-line summary clips with '...' inside its own box
        tip.SetToolTip(verdictLine, "The run's verdict; click for the checks behind it");
        chain.Controls.Add(verdictLine);
        SoloChip.Hook(verdictLine, chain, modeBar);
        reportBtn = Card.Secondary("Report ›");
        reportBtn.Dock = DockStyle.Right; reportBtn.AccessibleName = "Report"; tip.SetToolTip(reportBtn, "The report: tick and order the saved views, write the captions, then Make it (PDF, Word, PowerPoint). The same button goes back to the results.");
        // Toggles between the results (0) and the report (1).
        reportBtn.Click += (_, _) => { try { ShowMode(mode == 0 ? 1 : 0); } catch (Exception ex) { Ui.Err(this, ex.Message); } };
        var compareBtn = Card.Secondary("Compare…");
        compareBtn.Dock = DockStyle.Right; compareBtn.AccessibleName = "Compare"; tip.SetToolTip(compareBtn, "This run beside another (A vs B): the numbers, and the 3D views side by side with the same colours (Fusion's and SimScale's Compare)");
        compareBtn.Click += (_, _) => { try { OpenCompare(); } catch (Exception ex) { Ui.Err(this, ex.Message); } };
        compareBtn.Visible = false;
        headerVideo = Card.Secondary("Video ›");
        headerVideo.Dock = DockStyle.Right; headerVideo.AccessibleName = "Video"; tip.SetToolTip(headerVideo, "A film of this run (the Video studio): describe it or pick shots, check them, make the MP4");
        headerVideo.Visible = false;
        reportBtn.Visible = false;
        // Enabled only if ready3d was already set when the constructor ran.
        inInventor = new Button { Visible = false, Enabled = ready3d != null };
        studioBtn = Card.Primary("Video studio ›"); studioBtn.Dock = DockStyle.Right;
        studioBtn.Enabled = ready3d != null;
        studioBtn.AccessibleName = "Video studio";
        tip.SetToolTip(studioBtn, "Make a video of this run from the 3D view: describe it, the AI plans the shots, you check and render (MP4)");
        studioBtn.Click += (_, _) => { try { StudioBtnClicked(); } catch (Exception ex) { Ui.Err(this, ex.Message); } };
        studioAct = () => { try { OpenVideoStep(); } catch (Exception ex) { Ui.Err(this, ex.Message); } };
        // With the studio enabled this runs studioAct; otherwise it runs DownloadsVideoAct, or
        // VideoAct when that is null. The ! marks only silence nullable warnings.
        headerVideo.Click += (_, _) => (studioBtn.Enabled ? studioAct! : DownloadsVideoAct ?? VideoAct)!();
        // Keeps the header's video button enabled in step with the studio button and refreshes the
        // stage controls.
        studioBtn.EnabledChanged += (_, _) => { headerVideo.Enabled = studioBtn.Enabled; StageControls(); };
        headerVideo.Enabled = studioBtn.Enabled;
        modeBar.Controls.Add(fold); // the tree folded away, the 3D view gets the height
        // Bringing chain to the front docks it after fold, so it fills the width that fold leaves.
        modeBar.Controls.Add(chain); chain.BringToFront();
        Controls.Add(modeBar); split.BringToFront();
        folded = false;
        string? foldValue = null;
        // Starts folded only when the saved "post.fold" value is exactly "1"; a missing entry or a
        // failure while loading leaves it unfolded.
        try { folded = (UserSettings.Load().Windows?.TryGetValue("post.fold", out foldValue) ?? false) && foldValue == "1"; } catch { }
        fold.Click += (_, _) => SetFold(!folded);
        // The pages are the tabs' (index 0 the results, 1 the report): the mode selects its tab.
        // mode is written last, so every call before it still sees the mode being left.
        ShowMode = i => { ShowStatus(); tabs.SelectedIndex = i; if (i == 0 && !folded) Do("HideDead"); if (i == 0 && !folded) NeedSizing(); if (i == 1) TintViews(); mode = i; headerVideo.Text = i == 1 ? "Web page ›" : "Video ›"; reportBtn.Text = i == 0 ? "Report ›" : "◀ Back to results"; SoloChip.Track(modeBar); };
        // Applies the restored fold state.
        SetFold(folded);
        frac = 0.27; // the left column's share of the width, remembered
        try
        {
            var windows = UserSettings.Load().Windows;
            // A saved share is used only when it parses with the invariant culture and lies
            // strictly between 0.2 and 0.8: "0.35" gives 0.35, while "0.9" is ignored and 0.27
            // stays.
            if (windows != null && windows.TryGetValue("post.split4", out var saved) && double.TryParse(saved, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) && f > 0.2 && f < 0.8)
                frac = f;
        }
        catch { }
        // For example, with a 1506-pixel split and a 6-pixel splitter, a share of 0.27 places the
        // divider at (int)(0.27 × 1500) = 405.
        Shown += (_, _) => { try { split.SplitterDistance = (int)(frac * (split.Width - split.SplitterWidth)); } catch { } };
        tip.SetToolTip(split, "Drag the divider to give the 3D view or the steps more room; the place is remembered.");
        // Ignored while sizing. The share is updated only when the current share is inside (0.2,
        // 0.8) and the right panel keeps at least 330 scaled pixels. For example, a width of 1506,
        // a splitter of 6 and a distance of 600 leave 900 pixels, so the share becomes 600 / 1500
        // = 0.4.
        split.SplitterMoved += (_, _) => { if (sizing) return; int w = split.Width - split.SplitterDistance - split.SplitterWidth; if (0.2 < frac && frac < 0.8 && w >= Ui.Px(330)) frac = 1.0 * split.SplitterDistance / (split.Width - split.SplitterWidth); SaveIfOpen(); NeedSync(); Do("RefitView"); };
        // A size change of the split asks for resizing and saves the open state.
        split.SizeChanged += (_, _) => { NeedSizing(); SaveIfOpen(); };
        AcceptButton = null;     // Enter inside the brief field must not press the Make button
        // ShowAhead runs at most once for each time sizex is set, and only while there is status
        // text. The flag is cleared before the call. Each tick also polls the reports being made
        // (Poll delivers a finished one to the reports folder).
        timer.Tick += (_, _) => { try { Poll(); } catch (Exception e) { Log.Write("report poll: " + e.Message); } if (sizex && statusText.Length > 0) { sizex = false; ShowAhead(); } };
        timer.Start();
        // The timer is stopped and disposed with the window.
        Disposed += (_, _) => { timer.Stop(); timer.Dispose(); };
        // Closing the window saves the open state one last time.
        FormClosed += (_, _) => SaveIfOpen();
        UserSettings s = UserSettings.Load(); // choices the user leaves for the next run

        // Falls back to English when no report language was saved.
        lang.Text = s.ReportLanguage ?? "English";
        anon.Checked = s.AnonymiseReports;
        // Tick-box flags are restored last, after every chip box exists.
        RestoreFlags();
    }
}
