/*
 * Builds the main window: the ribbon with part, step, results and help groups, the up picker and
 * Settings. It also builds the part tree in a resizable left column, the bottom step panel, the
 * pick bar, and the 3D view area with its start card. The constructor wires every click, key and
 * static hook, and removes the hooks again on close and dispose. Closing runs through a chain of
 * FormClosing handlers: the running-job question, the close of an open modal window, the part's
 * windows, the project save, then forgetting the exit answer when the close was cancelled. A
 * one-second timer drives the job queue and the live run display.
 */
using System.Runtime.InteropServices;
using Calsavel.Geo;

namespace Calsavel.Shell;

/// <summary>
/// The main window: the ribbon with the six steps, the whole part as a tree, the 3D view in
/// the middle and the step panel below it.
/// </summary>
public sealed partial class ShellForm : Form
{
    /// <summary>
    /// Images for the tree and the step buttons. Node adds colour icons to it when they are first
    /// needed.
    /// </summary>
    private readonly ImageList icons = new() { ColorDepth = ColorDepth.Depth32Bit, ImageSize = new Size(16, 16) };
    private readonly Panel bottom, viewerArea, emptyPanel, pickBar, leftCol;
    private readonly Ribbon ribbon;
    private readonly StartCard card;
    private readonly TreeView tree;
    private readonly Label stepTitle, stepText, pickText, emptyTitle, emptyText, status, openedLine;
    private readonly FlowLayoutPanel stepActs;
    private readonly Button stepFix;
    private readonly LinkLabel stepWhy;
    /// <summary>
    /// The hint shown in the bottom panel with its fix and Why; null while the panel shows plain
    /// text.
    /// </summary>
    private SoloRefusal.Bottom? bottomNow;
    /// <summary>
    /// Whether the Why text replaces the hint's text.
    /// </summary>
    private bool whyOpen;
    private readonly RibbonButton openBtn, partMenuBtn, settingsBtn, aiBtn, tutorBtn, exploreBtn, helpFold, resultsFold;
    internal Ribbon RibbonForTest => ribbon;
    internal StartCard Card => card;
    private readonly List<RibbonButton> stepButtons = [];
    private readonly List<Control> resultButtons = [];
    /// <summary>
    /// Keys of rows marked with Ctrl+click; a right-click menu acts on all of them.
    /// </summary>
    private readonly List<string> marked = [];
    /// <summary>
    /// Paths, compared ignoring case, whose synced note was already shown in this session.
    /// </summary>
    private readonly HashSet<string> syncedTold = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keys of tree rows drawn bold because the view's selection touches their faces.
    /// </summary>
    private readonly HashSet<string> faceMarks = [];
    private readonly SoloToolTip outTips = new() { AutoPopDelay = 15000 };
    private readonly SoloToolTip upTips = new() { AutoPopDelay = 15000 };
    private readonly SoloToolTip stepTips = new() { AutoPopDelay = 20000, InitialDelay = 500, ReshowDelay = 200 };
    /// <summary>
    /// Ticks every second once OnShown starts it.
    /// </summary>
    private readonly System.Windows.Forms.Timer queueTick = new() { Interval = 1000 };
    /// <summary>
    /// Times an open from reading to the first view of the part.
    /// </summary>
    private readonly System.Diagnostics.Stopwatch openClock = new();

    /// <summary>Whether the job queue is looked at while this window is open.</summary>
    public bool QueueWatched => queueTick.Enabled;
    internal IReadOnlyList<Control> ResultsGroup => ribbon.Groups.First(g => g.Name == "RESULTS").Items;
    private ViewerHost? viewer;
    private readonly Button emptyOpen, pickDone, pickCancel;
    private GeoClient? geo;
    /// <summary>
    /// The previous and the current selected row key.
    /// </summary>
    private (string?, string?) selectedKeys;
    public int RunsFoundAgain { get; private set; }

    public ShellState? State { get; private set; }
    public StepPartModel? Part { get; private set; }
    public string? LastProblem { get; private set; }
    public string StatusText => status.Text;
    public IReadOnlyList<string> StepButtonTexts =>
        stepButtons.Select(b => (string)b.Tag!).ToList();
    public IReadOnlyList<string> ProjectSentences { get; private set; } = [];
    public List<StepState> Steps { get; private set; } = [];
    public List<TreeRow> Rows { get; private set; } = [];
    public string SelectionText { get; private set; } = "";
    internal IReadOnlyList<string> LastMenu { get; private set; } = [];
    private readonly Panel upPanel;
    private readonly Label upLabel;
    private readonly ComboBox upBox;
    private readonly LinkLabel upConfirm;
    internal const string UpConfirmText = "(assumed: confirm)";
    /// <summary>
    /// Index of the step shown in the bottom panel; userChoseStep keeps it across refreshes.
    /// </summary>
    private int selectedStep;
    private bool userChoseStep;
    internal const string StartTitle = "Open a STEP file to start a study";
    internal const string StartText = "Calsavel reads the solids of a STEP file (.step, .stp) from any CAD system, in the file's own units. Then the six steps above guide you from the geometry to the results.";

    /// <summary>
    /// The status line saved when an app status replaced it; null when there is none.
    /// </summary>
    private string? statusBeforeApp;
    private bool followingFace;                               // selection drives the tree, not the reverse
    private Font? boldTree;
    private bool upConfirmFlagged;
    internal const int UpPanelShort = 36;
    internal const int UpPanelTall = 56;
    internal const string UpTip = "Up sets the direction of gravity (it pulls the other way) and the ground side (the floor of a wind study lies opposite it); lift is measured along it.";
    private ToolTip? rowTip;
    private TreeNode? tipNode;
    private bool onCross;
    private bool tipCross;
    internal const string CloseCrossTip = "Close part (Ctrl+W)";
    private bool onGlyph;
    private bool tipGlyph;
    private Font? crossFont;
    /// <summary>
    /// Key and tick time of the last action row acted on by a single click.
    /// </summary>
    private (string?, long) actedAt;
    /// <summary>
    /// The ring state and tenths last drawn on the run button; null when no run is shown.
    /// </summary>
    private (string, int)? shownRing;
    private string? shownRunTip;
    /// <summary>
    /// Status, phase, stop request and tenths of the run last seen, used to refresh the tree only
    /// on change.
    /// </summary>
    private string? shownTreeKey;
    private bool meshShown;
    /// <summary>
    /// Folder of the live run last followed; a new folder starts following again.
    /// </summary>
    private string? liveSeen;
    /// <summary>
    /// True while step 5 is selected because a run is being followed.
    /// </summary>
    private bool runFollow;
    private SoloToolTip? pickTip;
    /// <summary>
    /// Guards BandClick against another click while a switch is running.
    /// </summary>
    private bool switching;
    /// <summary>
    /// True while the band takes clicks past an open modal window.
    /// </summary>
    private bool reaching;
    /// <summary>
    /// Set when the main window should close once the modal window has gone.
    /// </summary>
    private bool closeAfterModal;
    /// <summary>
    /// exitRunAsking guards the exit question while it is shown; exitRunAnswered remembers a yes.
    /// </summary>
    private bool exitRunAsking;
    private bool exitRunAnswered;
    private string? openName;

    /// <summary>
    /// Win32 calls that disable and enable child window handles while a modal window is open;
    /// IsWindowEnabled reads the state back for tests.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "EnableWindow")]
    private static extern bool EnableWindow(nint hWnd, bool enable);

    [DllImport("user32.dll", EntryPoint = "IsWindowEnabled")]
    private static extern bool IsWindowEnabled(nint hWnd);

    public ShellForm()
    {
        SuspendLayout();
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "Calsavel CFD";
        if (SoloBrand.Icon is { } brandIcon) Icon = brandIcon;
        Ui.TitleAsName(this);
        Font = new System.Drawing.Font("Segoe UI", 9f);
        BackColor = System.Drawing.Color.White;
        MinimumSize = new Size(900, 600);
        MainPlace.Attach(this, new Size(900, 600));
        PageWheel.Attach(this);
        // Tooltip click pass-through starts once the window has a handle.
        HandleCreated += (_, _) => TipsPassClicks.Start();
        // The form sees keys before its controls, so Ctrl+W, Esc and the test keys work wherever
        // focus is.
        KeyPreview = true;
        // Every named icon is drawn once at 16 pixels into the image list.
        foreach (var k in IconNames) icons.Images.Add(k, DrawIcon(k, 16));

        ribbon = new Ribbon();
        openBtn = new RibbonButton("Open STEP…", "open", null);
        openBtn.Click += async (_, _) => await OpenWithDialogAsync();
        outTips.SetToolTip(openBtn, "Open a part from your CAD, saved as a STEP file (.step, .stp). ▾ beside it: Close part (Ctrl+W).");
        partMenuBtn = new RibbonButton("▾", "menu", null) { NoWord = true, AccessibleName = "Part menu", AccessibleDescription = "Open STEP…, Close part (Ctrl+W)" };
        outTips.SetToolTip(partMenuBtn, "Open STEP…, Close part (Ctrl+W)");
        partMenuBtn.Click += (_, _) => ShowPartMenu();
        settingsBtn = new RibbonButton("Settings", "settings", null);
        outTips.SetToolTip(settingsBtn, "Units, cores to use, where results are stored, the AI.");
        settingsBtn.Click += (_, _) => BandClick("Settings", () =>
        {
            try
            {
                // The Expect scope is disposed when the dialog returns.
                using var _scope = SoloSwitch.Expect("Settings", ["Settings"]);
                SettingsDialog.Show();
            }
            catch (Exception x)
            {
                Log.Write("settings: " + x.Message);
            }
        });
        string[] stepIcons = ["geometry", "boundaries", "fluid", "mesh", "run", "post"];
        // The six step buttons chain into each other. Steps 3 and 6 get a second label from
        // Steps.Label, with "&&" turned into "&".
        for (var i = 0; i < 6; i++)
        {
            var step = i + 1;
            var one = $"{step} {StepsModel.Titles[i]}";
            var by = i == 2 || i == 5 ? Calsavel.Steps.Label(i).Replace("&&", "&") : null;
            var b = new RibbonButton(one, stepIcons[i], by)
            {
                ChainIn = i > 0,
                ChainOut = i < 5,
                AccessibleName = one,
                Tag = one
            };
            // A step click marks the step as the user's choice before its window opens.
            b.Click += (_, _) => BandClick(one, () =>
            {
                userChoseStep = true;
                SelectStep(step - 1); // and opens the step window
                OpenStepWindow(step);
            });
            stepButtons.Add(b);
            stepTips.SetToolTip(b, StepTips[i]);
        }
        // Up direction of the part, in the band's right end with Settings
        upPanel = new Panel
        {
            Width = 158,
            Height = UpPanelShort,
            BackColor = Ribbon.Slate,
            Padding = new Padding(4, 6, 6, 6),
            AccessibleName = "Up"
        };
        upLabel = new Label
        {
            Text = "Up:",
            Dock = DockStyle.Left,
            AutoSize = true,
            ForeColor = Color.Gainsboro,
            TextAlign = ContentAlignment.MiddleLeft,
            UseMnemonic = false,
            Padding = new Padding(0, 4, 2, 0),
            AccessibleName = "Up:",
            AccessibleDescription = UpTip
        };
        upBox = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "Up direction", AccessibleDescription = UpTip };
        upBox.SelectionChangeCommitted += (_, _) => ChooseUp();
        upConfirm = new LinkLabel
        {
            Text = UpConfirmText,
            Dock = DockStyle.Bottom,
            AutoSize = false,
            Height = 18,
            TextAlign = ContentAlignment.TopLeft,
            UseMnemonic = false,
            LinkColor = UpWarn,
            ActiveLinkColor = Color.White,
            VisitedLinkColor = UpWarn,
            ForeColor = UpWarn,
            BackColor = Ribbon.Slate,
            LinkBehavior = LinkBehavior.HoverUnderline,
            Visible = false,
            AccessibleName = "Confirm up",
            AccessibleDescription = UpTip
        };
        // The link confirms only while the up is unconfirmed; it chooses the same axis again.
        upConfirm.LinkClicked += (_, _) => { if (UpShown.Item2 == "unconfirmed") ChooseUpForTest(UpShown.Item1); };
        upPanel.Controls.Add(upBox);
        upPanel.Controls.Add(upLabel);
        upPanel.Controls.Add(upConfirm); // dock order: bottom first, then the combo fills the rest

        aiBtn = new RibbonButton("AI study", "ai", null) { AccessibleName = "AI study" };
        outTips.SetToolTip(aiBtn, "Say what shall be simulated for this part and which results you want. The AI asks what it needs and proposes a plan; on Go Calsavel sets the study up, runs it and brings the result.");
        // On hover the plan is checked again and the tooltip follows it.
        aiBtn.MouseEnter += (_, _) => { FreeBand(); outTips.SetToolTip(aiBtn, SoloPlan.IsFree ? "AI study is in the full version. Without it, set up the study by hand in the six steps, run it, and read the results and the verdict." : "Say what shall be simulated for this part and which results you want. The AI asks what it needs and proposes a plan; on Go Calsavel sets the study up, runs it and brings the result."); };
        aiBtn.Click += (_, _) => BandClick("AI study", () => OpenAiStudy());
        tutorBtn = new RibbonButton("CFD Tutor", "tutor", null) { AccessibleName = "CFD Tutor" };
        outTips.SetToolTip(tutorBtn, "Ask a question in your own words: the CFD Tutor answers from your study's set-up, in steps, with a button for each command it points to.");
        tutorBtn.MouseEnter += (_, _) => { FreeBand(); outTips.SetToolTip(tutorBtn, SoloPlan.IsFree ? "The Tutor's AI answers are in the full version. Without them, type what you want to do: Calsavel lists its commands for those words." : "Ask a question in your own words: the CFD Tutor answers from your study's set-up, in steps, with a button for each command it points to."); };
        tutorBtn.Click += (_, _) => BandClick("CFD Tutor", () => OpenTutor());
        FreeBand();
        Activated += (_, _) => FreeBand(); // a plan picked meanwhile lifts it here
        // Gives the finder the getters and commands of this window: part, viewer, step windows,
        // status, open, refresh and AI study.
        SoloFinder.Hook(new SoloFindShell(
            () => Part, () => viewer, this, i => OpenStepWindow(i), SetStatus, () => OpenWithDialogAsync(), Refresh2, () => OpenAiStudy()));

        // Explore: one page of what Calsavel does, by the question you have
        exploreBtn = new RibbonButton("Explore", "explore", null) { AccessibleName = "Explore Calsavel" };
        outTips.SetToolTip(exploreBtn, "One page of what Calsavel does, by the question you have: each line with Ask the Tutor.");
        exploreBtn.Click += (_, _) => BandClick("Explore Calsavel", () => SoloWindows.OpenExplore(this));
        SoloExplore.AskTutor = q => OpenTutor()?.AskFromExplore(q);

        // The results: report, video, compare
        var results = new List<Control>();
        // Report, Video and Compare each open through RunOutput inside a band switch.
        foreach (var (caption, tip, go) in new (string, string, Action<IFinderShell>)[]
        {
            ("Report", "The report of a run: the views you added, arranged, then made (PDF, Word, PowerPoint)", s => s.Report()),
            ("Video", "A film of the flow of a run with 3D results: describe it or pick shots, render an MP4", s => s.Video()),
            ("Compare", "Two runs or studies side by side, with what differs", s => s.Compare())
        })
        {
            var b = new RibbonButton(caption, caption.ToLowerInvariant(), null) { AccessibleName = caption, AccessibleDescription = tip };
            outTips.SetToolTip(b, tip);
            b.Click += (_, _) => BandClick(caption, () => RunOutput(caption, go));
            results.Add(b);
            resultButtons.Add(b);
        }

        // Help and Results fold into one button each when the band is narrow
        helpFold = new RibbonButton("Help", "help", null) { Arrow = true, Visible = false, AccessibleName = "Help", AccessibleDescription = "AI study, CFD Tutor, Explore" };
        outTips.SetToolTip(helpFold, "AI study, CFD Tutor, Explore");
        helpFold.Click += (_, _) => ShowFoldMenu(helpFold, [aiBtn, tutorBtn, exploreBtn]);
        resultsFold = new RibbonButton("Results", "results", null) { Arrow = true, Visible = false, AccessibleName = "Results", AccessibleDescription = "Report, Video, Compare" };
        outTips.SetToolTip(resultsFold, "Report, Video, Compare");
        resultsFold.Click += (_, _) => ShowFoldMenu(resultsFold, results.Cast<RibbonButton>().ToArray());
        ribbon.Groups.Add(new Ribbon.Group { Name = "PART", Items = { openBtn, partMenuBtn } });
        var studyGroup = new Ribbon.Group { Name = "STUDY" };
        studyGroup.Items.AddRange(stepButtons);
        ribbon.Groups.Add(studyGroup);
        var resultsGroup = new Ribbon.Group { Name = "RESULTS", Fold = resultsFold };
        resultsGroup.Items.AddRange(results);
        ribbon.Groups.Add(resultsGroup);
        ribbon.Groups.Add(new Ribbon.Group { Name = "HELP", Fold = helpFold, Items = { aiBtn, tutorBtn, exploreBtn } });
        ribbon.RightEnd.AddRange([upPanel, settingsBtn]);
        // Tab order runs along the band from left to right, with each fold button beside its
        // group.
        var tab = 0;
        foreach (var c in new Control[] { openBtn, partMenuBtn }.Concat(stepButtons).Concat(results)
                     .Concat(new Control[] { resultsFold, aiBtn, tutorBtn, exploreBtn, helpFold, upPanel, settingsBtn }))
        {
            c.TabIndex = tab++;
            ribbon.Controls.Add(c);
        }

        // The part as a tree: its bodies, then every setting
        tree = new RowTree
        {
            Dock = DockStyle.Fill,
            Width = 360,
            ImageList = icons,
            ShowLines = false,
            HideSelection = false,
            FullRowSelect = true,
            BorderStyle = BorderStyle.None,
            ShowNodeToolTips = false, // the row's own tip, from TreeTip, for the whole height
            ItemHeight = 22,
            Indent = 16,
            DrawMode = TreeViewDrawMode.OwnerDrawText
        };
        // Row text is owner-drawn by DrawRow.
        tree.DrawNode += DrawRow;
        // A copied run asking to run again opens step 5 when it belongs to the current part's
        // document.
        SoloRunCopies.RunAgain = doc =>
        {
            if (Part != null && ReferenceEquals(doc, Part.Doc)) OpenStepWindow(5);
        };
        rowTip = new SoloToolTip { ShowAlways = true, InitialDelay = 400, ReshowDelay = 100, AutoPopDelay = 30000 };
        // Moving onto or off the close cross switches the cursor, repaints the cross and makes the
        // tip update.
        tree.MouseMove += (_, e) =>
        {
            var over = CloseCross().Contains(e.Location);
            if (over != onCross) { onCross = over; tree.Cursor = over ? Cursors.Hand : Cursors.Default; tree.Invalidate(CloseCross()); tipNode = null; }
            TipFor(RowAt(e.Location), e.Location);
        };
        tree.MouseLeave += (_, _) =>
        {
            if (onCross) { onCross = false; tree.Cursor = Cursors.Default; tree.Invalidate(CloseCross()); }
            TipFor(null, Point.Empty);
        };
        tree.AfterExpand += (_, _) => tipNode = null;
        tree.AfterCollapse += (_, _) => tipNode = null;
        // A left-button release on the cross closes the part, on a later message when a handle
        // exists.
        tree.MouseUp += (_, e) =>
        {
            if (e.Button != MouseButtons.Left || Part == null || !CloseCross().Contains(e.Location)) return;
            if (IsHandleCreated)
                BeginInvoke(() => ClosePart());
            else ClosePart();
        };
        // Hides the row tip when the window loses activation.
        Deactivate += (_, _) =>
        {
            try { rowTip?.Hide(tree); } catch { }
            tipNode = null;
        };
        tree.NodeMouseDoubleClick += (_, e) => OnRowDoubleClick(e.Node?.Tag as TreeRow);
        // Ctrl is read from the keyboard state at the moment of the click.
        tree.NodeMouseClick += (_, e) => RowClicked(e.Node, e.Button, (Control.ModifierKeys & Keys.Control) != 0, e.Location);
        tree.KeyDown += (_, e) =>
        {
            if (TreeKey(tree.SelectedNode, e.KeyCode)) { e.Handled = true; e.SuppressKeyPress = true; }
        };
        tree.AfterSelect += (_, e) => OnTreeSelected(e.Node?.Tag as TreeRow);

        // The splitter's minimum of 220 matches the lowest width LoadTreeWidth accepts.
        var tSplit = new Splitter { Dock = DockStyle.Left, Width = 4, BackColor = Color.Gainsboro, MinSize = 220 };
        leftCol = new Panel { Dock = DockStyle.Left, Width = LoadTreeWidth() ?? 360 };
        leftCol.Controls.Add(tree);
        tSplit.SplitterMoved += (_, _) => { SaveTreeWidth(); FitNodes(); };
        tree.Resize += (_, _) => FitNodes();

        bottom = new Panel { Dock = DockStyle.Bottom, Height = 96, Padding = new Padding(12, 8, 12, 8), BackColor = System.Drawing.Color.FromArgb(245, 246, 248) };
        stepTitle = new Label { Dock = DockStyle.Top, Height = 22, Font = new System.Drawing.Font("Segoe UI Semibold", 10f), UseMnemonic = false };
        stepText = new Label { Dock = DockStyle.Fill, UseMnemonic = false, ForeColor = System.Drawing.Color.FromArgb(51, 51, 51) };
        status = new Label { Dock = DockStyle.Bottom, Height = 20, ForeColor = System.Drawing.Color.DimGray, UseMnemonic = false, AutoEllipsis = true };
        stepActs = new FlowLayoutPanel
        {
            Dock = DockStyle.Right,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Visible = false,
            Padding = new Padding(8, 0, 0, 0)
        };
        // The first step not yet done has an action button; its "Why?" link shows the longer text
        stepFix = new Button { AutoSize = true, UseMnemonic = false, Visible = false, Margin = new Padding(0, 0, 0, 4) };
        stepWhy = new LinkLabel { Text = "Why?", AutoSize = true, Visible = false, AccessibleName = "Why? Shows the whole text" };
        stepFix.Click += (_, _) => BottomFix();
        stepWhy.LinkClicked += (_, _) => { whyOpen = !whyOpen; ShowBottomText(); };
        stepActs.Controls.Add(stepFix); // first: the button, "Why?" after it
        stepActs.Controls.Add(stepWhy);
        // Controls added later dock first, so the opened line sits above the title, status and
        // actions take their edges, and the text fills the rest.
        bottom.Controls.Add(stepText);
        bottom.Controls.Add(stepActs);
        bottom.Controls.Add(status);
        bottom.Controls.Add(stepTitle);
        openedLine = new Label { Dock = DockStyle.Top, Height = 20, UseMnemonic = false, AutoEllipsis = true, Visible = false, ForeColor = System.Drawing.Color.FromArgb(30, 90, 156), AccessibleName = "How the part opened" };
        bottom.Controls.Add(openedLine);

        // The pick bar appears above the 3D view only while a pick is pending.
        pickBar = new Panel { Dock = DockStyle.Top, Height = 34, BackColor = System.Drawing.Color.FromArgb(255, 244, 214), Visible = false, Padding = new Padding(8, 4, 8, 4) };
        pickText = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false };
        pickDone = new Button { Text = "Done", Dock = DockStyle.Right, Width = 80 };
        pickCancel = new Button { Text = "Cancel", Dock = DockStyle.Right, Width = 80 };
        // Done answers the pick with the current selection, and Cancel ends it.
        pickDone.Click += (_, _) => Part?.AnswerPick(Part.Selection);
        pickCancel.Click += (_, _) => Part?.CancelPick();
        pickBar.Controls.Add(pickText);
        pickBar.Controls.Add(pickDone);
        pickBar.Controls.Add(pickCancel);

        // before anything is opened: the start card, not a blank 3D view
        viewerArea = new Panel { Dock = DockStyle.Fill, BackColor = System.Drawing.Color.FromArgb(238, 240, 243) };
        card = new StartCard(StartTitle, StartText, "Open STEP…") { Anchor = AnchorStyles.None };
        emptyPanel = card; // Show/Hide and the emptyTitle/emptyText seams read the card
        emptyTitle = card.Title;
        emptyText = card.Text2;
        emptyOpen = card.Open;
        emptyOpen.Click += async (_, _) => await OpenWithDialogAsync();
        // The start card lists every example with its note; a click opens it like the part menu
        // does.
        var cards = SoloExamples.List();
        card.SetExamples(
            cards.Select(x => (x.Key, x.Name)).ToList(),
            cards.Select(SoloExamples.NoteLine));
        card.ExampleClicked += async key => await OpenExampleAsync(key);
        SoloExplore.OpenExample = async key => await OpenExampleAsync(key);
        viewerArea.Controls.Add(emptyPanel);
        // The card is resized for the area and centred, never placed above or left of the corner.
        viewerArea.Layout += (_, _) =>
        {
            var want = card.SizeFor(viewerArea.ClientSize);
            if (card.Size != want) card.Size = want; // the copy wraps at the width the window has
            emptyPanel.Location = new Point(Math.Max(0, (viewerArea.Width - emptyPanel.Width) / 2), Math.Max(0, (viewerArea.Height - emptyPanel.Height) / 2));
        };

        // Added in this order, the ribbon docks at the top, then the bottom panel, the left column
        // and the splitter, then the pick bar, and the 3D view fills the rest.
        Controls.Add(viewerArea);
        Controls.Add(pickBar);
        Controls.Add(tSplit);
        Controls.Add(leftCol);
        Controls.Add(bottom);
        Controls.Add(ribbon);
        KeyDown += (_, e) =>
        {
            if (BandKey(e)) return; // Enter/Space/Esc: the modal's
            // Esc first ends a pending pick, then goes to an open boundary editor.
            if (e.KeyCode == Keys.Escape && Part?.PendingPick != null) { Part.CancelPick(); e.Handled = true; return; }
            if (e.KeyCode == Keys.Escape && EscToEditor()) { e.Handled = true; e.SuppressKeyPress = true; return; }
            // Ctrl+W without Shift or Alt closes the part.
            if (e.KeyCode == Keys.W && e.Control && !e.Shift && !e.Alt) { ClosePart(); e.Handled = true; e.SuppressKeyPress = true; return; }
            // The Ctrl+Shift test keys only work when CALSAVEL_UI_TEST=1.
            if (e.KeyCode == Keys.P && e.Control && e.Shift && UiTest && Part != null)
            {
                _ = TestPickAsync();
                e.Handled = true;
                return;
            }
            if (e.KeyCode == Keys.E && e.Control && e.Shift && UiTest && Part != null)
            {
                _ = TestExportAsync();
                e.Handled = true;
                return;
            }
            if (e.KeyCode == Keys.D && e.Control && e.Shift && UiTest)
            {
                WindowsDiagnosis();
                e.Handled = true;
            }
        };
        // Results arriving later refresh the window through OnWindowsChanged.
        SoloWindows.Changed += OnWindowsChanged; // results arriving later
        SoloSwitch.Changed += OnBandWindows;
        // The delegates are kept in locals so Dispose clears a static hook only while it still
        // points at this window.
        Action<bool> reach = BandReach;
        SoloSwitch.Reach = reach;
        Action<int> chosen = n => { if (Part != null) { userChoseStep = true; SelectStep(n - 1); } };
        SoloWindows.StepChosen = chosen;
        EventHandler idle = (_, _) =>
        {
            // a switch left pending while a modal was open runs once the screen is free
            if (!switching && SoloSwitch.Pending.HasValue && SoloSwitch.Modal == null && !SoloSwitch.InAnyModal && !IsDisposed)
                SoloSwitch.Drain();
        };
        // The idle handler runs on every idle pass until Dispose removes it.
        Application.Idle += idle;
        Disposed += (_, _) =>
        {
            SoloSwitch.Changed -= OnBandWindows;
            Application.Idle -= idle;
            if (ReferenceEquals(SoloSwitch.Reach, reach)) SoloSwitch.Reach = null;
            if (ReferenceEquals(SoloWindows.StepChosen, chosen)) SoloWindows.StepChosen = null;
        };
        SoloWindows.RowShown += OnRowShown;
        Ui.CloseKey += OnPanelCloseKey;
        FormClosed += (_, _) =>
        {
            SoloWindows.Changed -= OnWindowsChanged;
            SoloWindows.RowShown -= OnRowShown;
            Ui.CloseKey -= OnPanelCloseKey;
            viewer?.Dispose();
            geo?.Dispose();
        };
        // Ui.PartOf and PanelPlace read this window's part and its on-screen layout. Layout is
        // null while the window is hidden or minimised.
        Func<IPartModel?> partOf = () => Part;
        Ui.PartOf = partOf;
        Func<(Rectangle, Rectangle, Rectangle)?> layout = () => // the window, the project panel (the tree), the part (the 3D view)
            IsHandleCreated && Visible && WindowState != FormWindowState.Minimized
                ? (Bounds, tree.RectangleToScreen(tree.ClientRectangle), viewerArea.RectangleToScreen(viewerArea.ClientRectangle))
                : null;
        PanelPlace.Layout = layout;
        // No strip is expected below the window: zero.
        Func<int> strip = () => 0;
        PanelPlace.StripToCome = strip;
        Disposed += (_, _) =>
        {
            if (ReferenceEquals(Ui.PartOf, partOf)) Ui.PartOf = null;
            if (ReferenceEquals(PanelPlace.Layout, layout)) PanelPlace.Layout = null;
            if (ReferenceEquals(PanelPlace.StripToCome, strip)) PanelPlace.StripToCome = null;
        };
        FormClosed += (_, _) => { PanelPlace.Layout = null; PanelPlace.StripToCome = null; }; // a closed window no longer counts as "open"

        // Each tick drives the current part's jobs and live display, or only the job runner when
        // no part is open; failures are logged.
        queueTick.Tick += (_, _) =>
        {
            try
            {
                if (Part != null) { SoloWindows.Tick(Part); ShowLiveRun(); } else SoloRun.Tick();
            }
            catch (Exception x)
            {
                Log.Write("queue tick: " + x.Message);
            }
        };
        SoloWindows.RunEnded += OnRunEnded;

        // One exit question for the whole program while a run is going: asked once, the answer remembered
        FormClosing += (_, e) =>
        {
            // Only a close by the user asks, and once answered the question isn't asked again. A
            // close that comes while the question is showing is cancelled.
            if (e.Cancel || e.CloseReason != CloseReason.UserClosing || exitRunAnswered) return;
            if (exitRunAsking) { e.Cancel = true; return; }
            if (SoloExitAsk.InProgress == null) return;
            exitRunAsking = true;
            bool ok;
            // The question is owned by the open modal window, if there is one.
            try { ok = SoloExitAsk.Ask(SoloSwitch.Modal ?? (Form)this); } finally { exitRunAsking = false; }
            if (!ok) { e.Cancel = true; return; }
            exitRunAnswered = true;
        };
        // While a modal window is open, the × closes it as its own × does; the main window follows once it is gone
        FormClosing += (_, e) =>
        {
            // The × while a modal window is open closes that window as its own × would and cancels
            // this close. closeAfterModal makes BandReach close the main window once the modal
            // window has gone, and a second × only brings it forward.
            if (e.Cancel || e.CloseReason != CloseReason.UserClosing) return;
            var party = SoloSwitch.Modal;
            if (party == null) return;
            e.Cancel = true;
            if (closeAfterModal)
            {
                try { Ui.Front(party); } catch { }
                return;
            }
            closeAfterModal = true;
            Log.Write("close: the main window's × while " + SoloBrand.Bare(party.Text) + " is open: it closes as its × does, then the main window");
            if (!SoloSwitch.CloseForExit(party))
            {
                closeAfterModal = false;
                try { Ui.Front(party); } catch { }
                Log.Write("close: " + SoloBrand.Bare(party.Text) + " stayed open: the main window stays");
                return;
            }
            Ui.PendingNav = null;
            Ui.PendingRow = null;
        };
        // an open part closes with the program: a window that refuses keeps the part (and this window) open
        FormClosing += (_, e) =>
        {
            // Every part window closes through its Save prompt; one that stays open cancels the
            // exit.
            if (e.Cancel || e.CloseReason != CloseReason.UserClosing || Part == null) return;
            if (!ClosePartWindows(Part, true)) e.Cancel = true;
        };
        FormClosing += (_, e) =>
        {
            // Unless a handler cancelled, the project is saved; a failure is logged and the close
            // goes on.
            if (e.Cancel) return;
            try { if (Part != null) SoloProject.Save(Part); }
            catch (Exception x) { Log.Write("project save on closing: " + x.Message); }
        };
        FormClosing += (_, e) =>
        {
            // If any handler cancelled, the exit answer is forgotten so the next close asks again,
            // except while a close waits for a modal window.
            if (e.Cancel && !closeAfterModal) exitRunAnswered = false;
        };
        FormClosed += (_, _) =>
        {
            // After the close, the timer stops, waiting jobs are cancelled, live jobs are killed
            // and other windows close.
            queueTick.Stop();
            queueTick.Dispose();
            SoloWindows.RunEnded -= OnRunEnded;
            // jobs still waiting in this process end with it
            try { SoloRun.CancelWaiting(); } catch (Exception x) { Log.Write("closing: the waiting jobs: " + x.Message); }
            try { SoloRun.KillLive(); } catch { }
        };
        // Dispose removes the same hooks again in case FormClosed never ran.
        Disposed += (_, _) =>
        {
            SoloWindows.Changed -= OnWindowsChanged;
            SoloWindows.RowShown -= OnRowShown;
            Ui.CloseKey -= OnPanelCloseKey;
            SoloWindows.RunEnded -= OnRunEnded;
            try { queueTick.Stop(); queueTick.Dispose(); } catch { }
            try { icons?.Dispose(); } catch { }
            try { crossFont?.Dispose(); crossFont = null; } catch { }
        };
        FormClosed += (_, _) => CloseOthers();

        // A resize refits the bottom panel to the new 40% limit.
        Resize += (_, _) => FitBottom();
        ShowNoPart();
        Ui.NoMnemonics(this); // the program's "&" stays literal
        ResumeLayout(false);
    }

    internal string StepsRule => ribbon.Stage;
    internal IReadOnlyList<Button> StepButtonsForTest => stepButtons;

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // while the band reaches past a modal: Alt+F4 and Tab are answered here
        if (reaching && SoloSwitch.Modal != null)
        {
            if (SoloKeys.IsAltF4(ref msg, keyData)) { BeginInvoke(Close); return true; }
            // Tab cycles the band buttons, and Shift+Tab goes back.
            if ((int)(keyData & Keys.KeyCode) == (int)Keys.Tab) { BandTab((keyData & Keys.Shift) != 0); return true; }
        }
        // Alt+F4 closes the window through the same closing path as the title bar's ×
        if (SoloKeys.IsAltF4(ref msg, keyData))
        {
            if (IsHandleCreated) BeginInvoke(Close); else Close();
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }
    private static void SendOutboxInBackground() { }

    /// <summary>What the "Use another STEP file as a variant…" menu item last did (test-visible).</summary>
    public VariantMade? LastVariant { get; private set; }

    private void DeleteStudy(string? id)
    {
        if (Part == null || id == null) return;
        try
        {
            // A failure is logged and shown; the window refreshes either way.
            SoloWindows.DeleteStudy(Part, viewer, this, id, true);
        }
        catch (Exception x)
        {
            Log.Write("delete study: " + x);
            SetStatus("We could not delete the study: " + x.Message);
        }
        Refresh2();
    }

    private bool ToWindowThread(Action action)
    {
        // Returns true after posting the action to the UI thread when called from another thread,
        // and false when the caller should run it in place. Before this window has a handle, the
        // first child control with one is used, and with none the answer is false.
        var target = IsHandleCreated ? (Control)this : WindowBelow(this);
        if (target == null || !target.InvokeRequired) return false;
        target.BeginInvoke(action);
        return true;
    }

    // The first control below that has a handle, for marshalling before this window has its own
    private static Control? WindowBelow(Control c)
    {
        // Children are searched depth-first, in order.
        foreach (Control child in c.Controls)
        {
            var t = child.IsHandleCreated ? child : WindowBelow(child);
            if (t != null) return t;
        }
        return null;
    }
    /// <summary>
    /// A pre-order walk of every node at every depth, parents before their children.
    /// </summary>
    private static IEnumerable<TreeNode> AllNodes(TreeNodeCollection nodes)
    {
        foreach (TreeNode n in nodes)
        {
            yield return n;
            foreach (var c in AllNodes(n.Nodes)) yield return c;
        }
    }

    /// <summary>The tree, one line per row in its order, as it is shown (test surface).</summary>
    public List<(int level, string key, string label, string image)> TreeAsShown()
    {
        // Each node gives its depth, row key, row label and image key, in display order.
        var result = new List<(int, string, string, string)>();
        void Walk(TreeNodeCollection nodes, int level)
        {
            foreach (TreeNode n in nodes)
            {
                result.Add((level, ((TreeRow)n.Tag!).Key, ((TreeRow)n.Tag!).Label, n.ImageKey));
                Walk(n.Nodes, level + 1);
            }
        }
        Walk(tree.Nodes, 0);
        return result;
    }

    /// <summary>
    /// A TreeView with one extra window style set when its handle is created.
    /// </summary>
    private sealed class RowTree : TreeView
    {
        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                cp.Style |= 0x8000; // no horizontal scroll bar
                return cp;
            }
        }
    }
}
