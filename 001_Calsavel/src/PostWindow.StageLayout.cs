/*
 * Builds the window's stage pages once and wires their events. The Results column stacks each
 * section as a SectionRow header followed by its body, and ends in an empty filler. The exploring
 * page holds the cut-from-part card and the buttons that save or copy a picture. The tray body
 * holds the report's figures list and outline. The tray body is then moved, together with the
 * report page's earlier content, into one scrolling panel under a header with Back and Make it.
 * Fields set here, such as resBody, shownBody, measureBox, savedBox and syncViewButtons, are left
 * for the handlers wired below.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Calsavel;

public sealed partial class PostWindow : Form
{
    /// <summary>Lays out the window's stages: the Results column with its sections, the page for
    /// exploring and saving views, the report's figures and outline, and the Report page with its
    /// header and Make it button.</summary>
    private void BuildStages()
    {
        // Each call makes a fresh single-column panel that grows with its content, with a left and
        // bottom margin of Ui.Px(4). It serves as the body under a section header: resBody,
        // measureBody, savedBox and checksBody.
        TableLayoutPanel Body() => new TableLayoutPanel
        {
            ColumnCount = 1,
            AutoSize = true,
            Dock = DockStyle.Fill,
            Margin = new Padding(Ui.Px(4), 0, 0, Ui.Px(4)),
            Padding = new Padding(0),
        };

        // The Results column.
        var column = new SoloColumn { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(Ui.Px(6)) };
        // Seven AutoSize rows here, plus the two added below, give nine rows, one for each of the
        // nine controls added to the column in this method. The ninth is the Percent row and
        // receives colFiller, which takes up the spare height so the sections stay packed at the
        // top.
        for (int row = 0; row < 7; row++) column.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // The horizontal bar is switched off while AutoScroll is false, and only then is
        // AutoScroll turned back on, so the column scrolls vertically only. The same sequence is
        // used for explore, trayBody and reportScroll.
        column.AutoScroll = false;
        column.HorizontalScroll.Maximum = 0;
        column.HorizontalScroll.Enabled = false;
        column.HorizontalScroll.Visible = false;
        column.AutoScroll = true;
        column.Dock = DockStyle.Fill;
        column.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        column.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

        resBody = Body();
        // The order of adding sets the order of rows in the single column, so these five come
        // first, ahead of the tiles and the verdict.
        foreach (Control c in new Control[] { liveRun, head, headSub, changed, openDesign }) resBody.Controls.Add(c);
        resBody.Controls.Add(tiles);
        resBody.Controls.Add(verdict);
        resBody.Controls.Add(VerdictRow());
        resBody.Controls.Add(assumeBox);
        alarmLine.FlatAppearance.BorderSize = 0;
        alarmLine.Click += AlarmLine_Click;
        resBody.Controls.Add(alarmLine);
        resBody.Controls.Add(lookRow);
        BuildParam(resBody);
        pathPic.Click += PathPic_Click;
        tip.SetToolTip(pathPic, "The flow sweep: the pressure drop of each case against its flow, and the fitted system curve Δp = a·Q². Click to open it full size.");
        resBody.Controls.Add(pathPic);
        column.Controls.Add(SectionRow("result", "Result", true, resBody));
        column.Controls.Add(resBody);

        // A fixed Ui.Px(28) placeholder holding a grey loading label; unlike the other bodies it
        // does not size to its content.
        shownBody = new Panel { Dock = DockStyle.Fill, Height = Ui.Px(28), Margin = new Padding(Ui.Px(4), 0, 0, Ui.Px(4)) };
        shownBody.Controls.Add(new Label { Text = "The 3D view is loading…", AutoSize = true, ForeColor = Card.Grey, Padding = new Padding(0, Ui.Px(4), 0, 0) });
        SectionRow("shown", "In the view", true, shownBody);

        measureBox = BuildMeasure();
        var measureBody = Body();
        measureBody.Controls.Add(measureBox);
        // If measureBox has no child controls, the indexer throws, and the empty catch leaves the
        // box as it is.
        try { measureBox.Controls[0].Visible = false; }
        catch { }
        column.Controls.Add(SectionRow("measure", "Forces and measurements", true, measureBody));
        column.Controls.Add(measureBody);

        savedBox = Body();
        column.Controls.Add(SectionRow("saved", "Saved views", true, savedBox));
        column.Controls.Add(savedBox);

        // Undocked and anchored left and right, qualityHost stretches with the body's width but
        // keeps a fixed height of Ui.Px(320) inside the auto-sizing body.
        qualityHost.Dock = DockStyle.None;
        qualityHost.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        qualityHost.Height = Ui.Px(320);
        var checksBody = Body();
        checksBody.Controls.Add(soloTrust);
        checksBody.Controls.Add(soloSetupRev);
        checksBody.Controls.Add(aiRev);
        checksBody.Controls.Add(qualityHost);
        aiRev.ControlAdded += AiRev_ControlAdded;
        column.Controls.Add(SectionRow("checks", "Can I trust it?", false, checksBody));
        column.Controls.Add(checksBody);
        // A zero-size, non-tab-stop panel that lands in the column's last, Percent row.
        column.Controls.Add(new Panel { Name = "colFiller", Size = Size.Empty, Margin = Padding.Empty, TabStop = false });
        SoloChecksWatch(column);
        // headFit is captured by the lambda below, so the value FitHead writes through ref lasts
        // from one Layout event to the next.
        bool headFit = false;
        // Handlers run in the order they were added, so on every layout KeepColumnWidth runs
        // before FitHead.
        column.Layout += (_, _) => KeepColumnWidth(column);
        column.Layout += (_, _) => FitHead(column, ref headFit);
        resultPage.Controls.Add(column);

        // The exploring page.
        var explore = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(Ui.Px(6)) };
        // These row styles are temporary; they are cleared and rebuilt further down, once the
        // children have moved.
        for (int row = 0; row < 7; row++) explore.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        explore.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        explore.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        explore.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        var intro = new Label { AutoSize = true, Font = new Font("Segoe UI", 9.5f), Text = "Turn, cut and colour the 3D view, then ＋ Add this view to the report." };
        explore.Controls.Add(Info.Labelled(intro, "explore", null));

        var cutCard = new TableLayoutPanel
        {
            ColumnCount = 1,
            AutoSize = true,
            Dock = DockStyle.Fill,
            BackColor = Card.Soft,
            Padding = new Padding(Ui.Px(10), Ui.Px(6), Ui.Px(10), Ui.Px(8)),
            Margin = new Padding(0, Ui.Px(8), 0, Ui.Px(4)),
        };
        // Inside the card, rows run from top to bottom: the caption, the pick buttons with their
        // info mark, pickStatus (wrapped at Ui.Px(540)), and planesRow.
        cutCard.Controls.Add(Card.Caption("Cut from the part"));
        var pickRow = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Margin = new Padding(0) };
        pickBtn.Click += PickBtn_Click;
        pickCancel.Click += PickCancel_Click;
        tip.SetToolTip(pickBtn, "Then click in the 3D view of the part: a flat face, or one or two cylindrical faces. Something already selected is used at once.");
        var pickInfo = Info.Mark("cutFromPart", null);
        pickInfo.Margin = new Padding(Ui.Px(4), Ui.Px(7), 0, 0);
        pickRow.Controls.Add(pickBtn);
        pickRow.Controls.Add(pickCancel);
        pickRow.Controls.Add(pickInfo);
        cutCard.Controls.Add(pickRow);
        pickStatus.MaximumSize = new Size(Ui.Px(540), 0);
        cutCard.Controls.Add(pickStatus);
        planesRow.Margin = new Padding(0, Ui.Px(4), 0, 0);
        cutCard.Controls.Add(planesRow);
        explore.Controls.Add(cutCard);
        // Called after planesRow is already in the card.
        FillPlanes();

        var saveView = new Button { Text = "Save view…", AutoSize = true };
        var savePng = new Button { Text = "Save as PNG…", AutoSize = true };
        var copyPicture = new Button { Text = "Copy to clipboard", AutoSize = true };
        saveView.Click += SaveView_Click;
        savePng.Click += SavePng_Click;
        copyPicture.Click += CopyPicture_Click;
        tip.SetToolTip(saveView, "Saved with the study, not in the report; tick it in the list below to add it.");
        tip.SetToolTip(savePng, "A 3840 × 2160 picture of the 3D view as it is now, with the legend, a title and a caption, saved to the report folder.");
        tip.SetToolTip(copyPicture, "The same picture on the clipboard: paste it into Word, PowerPoint or an e-mail.");
        explore.Controls.Add(LabelledButtons("This view:", new[] { saveView }));
        explore.Controls.Add(LabelledButtons("Picture of this view:", new[] { savePng, copyPicture }));

        var statusRow = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Margin = new Padding(0) };
        exploreStatus.MaximumSize = new Size(Ui.Px(520), 0);
        picOpen.LinkClicked += PicOpen_LinkClicked;
        picFolder.LinkClicked += PicFolder_LinkClicked;
        statusRow.Controls.Add(exploreStatus);
        statusRow.Controls.Add(picOpen);
        statusRow.Controls.Add(picFolder);
        explore.Controls.Add(statusRow);

        // The saved views.
        var savedNote = new Label { Text = "＋ Save this view (over the 3D view) adds one; Report › orders them.", AutoSize = true, ForeColor = Card.Grey, Margin = new Padding(0, Ui.Px(2), 0, Ui.Px(4)) };
        tip.SetToolTip(savedNote, "A saved view keeps the camera, the cuts and the colours by name, with the study. Each is a figure of the report until you untick it there; Report › at the top orders them and takes their captions.");
        savedBox.Controls.Add(savedNote);
        // viewList and trayList share the thumbs image list, so a thumbnail added once can appear
        // in both lists.
        viewList.Columns.Add("View", Ui.Px(300));
        viewList.Columns.Add("", Ui.Px(120));
        viewList.SmallImageList = thumbs;
        trayList.SmallImageList = thumbs;
        viewList.DoubleClick += ViewList_DoubleClick;
        viewList.ItemChecked += ViewList_ItemChecked;
        savedBox.Controls.Add(viewList);

        var viewButtons = new FlowLayoutPanel { AutoSize = true, WrapContents = true };
        var showView = new Button { Text = "Show", AutoSize = true };
        var rename = new Button { Text = "Rename…", AutoSize = true };
        var delete = new Button { Text = "Delete", AutoSize = true };
        // The delegate captures the three local buttons, so code outside this method can update
        // their state through syncViewButtons.
        syncViewButtons = () => SyncViewButtons(showView, rename, delete);
        viewList.SelectedIndexChanged += ViewList_SelectedIndexChanged;
        tip.SetToolTip(showView, "Shows the view in the 3D view (or double-click it).");
        showView.Click += ShowView_Click;
        rename.Click += RenameView_Click;
        delete.Click += DeleteView_Click;
        var manageViews = new Button { Text = "Manage views…", AutoSize = true, AccessibleName = "Manage views" };
        manageViews.Click += ManageViews_Click;
        // A WinForms control has only one parent, so adding savePng here takes it out of the
        // "Picture of this view:" row above. The tooltip and text set next fit its new place.
        viewButtons.Controls.AddRange(new Control[] { manageViews, showView, rename, delete, savePng });
        tip.SetToolTip(savePng, "A 3840 × 2160 picture of the 3D view as it is now, with the legend, a title and a caption, saved to the report folder (Copy picture above the view puts it on the clipboard).");
        savePng.Text = "Save picture as PNG…";
        savedBox.Controls.Add(viewButtons);
        // The same single-parent rule moves statusRow out of explore, so it now sits under the
        // view buttons in savedBox.
        savedBox.Controls.Add(statusRow);
        // The list and the Show, Rename and Delete buttons are hidden, which leaves Manage views
        // as the visible way to handle saved views. The note text is replaced to match.
        viewList.Visible = false;
        showView.Visible = rename.Visible = delete.Visible = false;
        savedNote.Text = "Each saved view keeps the camera, the filters and the colours. Manage views shows them as tiles: apply one, rename it, or tick it for the report.";
        savedNote.MaximumSize = new Size(Ui.Px(330), 0);

        // The rows are rebuilt after the moves above. Explore now holds four children, the intro
        // and the cut card and the two button rows, and each gets its own row style. A child equal
        // to viewList would get a fixed Ui.Px(160) row.
        explore.RowStyles.Clear();
        foreach (Control c in explore.Controls)
            explore.RowStyles.Add(c == viewList ? new RowStyle(SizeType.Absolute, Ui.Px(160)) : new RowStyle(SizeType.AutoSize));
        viewList.Height = Ui.Px(156);
        explore.AutoScroll = false;
        explore.HorizontalScroll.Maximum = 0;
        explore.HorizontalScroll.Visible = false;
        explore.AutoScroll = true;
        explorePage.Controls.Add(explore);
        StageScroll(explore);

        // The report's figures and outline.
        var trayBody = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(Ui.Px(6)) };
        trayBody.AutoScroll = false;
        trayBody.HorizontalScroll.Maximum = 0;
        trayBody.HorizontalScroll.Visible = false;
        trayBody.AutoScroll = true;
        // There are nine rows, in the order the controls are added below. The third, Ui.Px(150)
        // fixed, holds trayList and the seventh, Ui.Px(170) fixed, holds outline. The rest
        // auto-size: the intro, the heading, orderRow, a zero-height spacer, outlineHead, the note
        // and the next bar.
        trayBody.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        trayBody.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        trayBody.RowStyles.Add(new RowStyle(SizeType.Absolute, Ui.Px(150)));
        trayBody.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        trayBody.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        trayBody.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        trayBody.RowStyles.Add(new RowStyle(SizeType.Absolute, Ui.Px(170)));
        trayBody.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        trayBody.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        trayBody.Controls.Add(new Label
        {
            AutoSize = true,
            MaximumSize = new Size(Ui.Px(560), 0),
            Font = new Font("Segoe UI", 9.5f),
            Text = "Tick the saved views the report shows; Up and Down set their order. Click a caption to write it; the outline below is what the report will say. Then Make it (top right).",
        });
        trayBody.Controls.Add(new Label { Text = "The report's figures", AutoSize = true, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), Padding = new Padding(0, Ui.Px(6), 0, 0) });
        trayList.CheckBoxes = true;
        trayList.Columns.Add("In the report", Ui.Px(120));
        trayList.Columns.Add("View", Ui.Px(180));
        trayList.Columns.Add("Caption", Ui.Px(240));
        trayList.Resize += TrayList_Resize;
        trayList.ItemChecked += TrayList_ItemChecked;
        trayList.SelectedIndexChanged += TrayList_SelectedIndexChanged;
        trayBody.Controls.Add(trayList);

        var orderRow = new FlowLayoutPanel { AutoSize = true, WrapContents = true };
        var up = new Button { Text = "Up", AutoSize = true };
        var down = new Button { Text = "Down", AutoSize = true };
        up.Click += TrayUp_Click;
        down.Click += TrayDown_Click;
        orderRow.Controls.AddRange(new Control[] { up, down, trayNote });
        trayBody.Controls.Add(orderRow);

        var captionRow = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Fill };
        captionRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        captionRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        captionRow.Controls.Add(new Label { Text = "Caption:", AutoSize = true, Padding = new Padding(0, 4, 4, 0) });
        captionRow.Controls.Add(caption);
        // The caption box starts disabled.
        caption.Enabled = false;
        caption.TextChanged += Caption_TextChanged;
        trayBody.Controls.Add(new Panel { Height = 0, Margin = new Padding(0) });
        trayList.MouseClick += TrayList_MouseClick;
        trayList.MouseDoubleClick += TrayList_MouseDoubleClick;
        trayList.KeyDown += TrayList_KeyDown;

        var outlineHead = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Margin = new Padding(0, Ui.Px(8), 0, 0) };
        outlineHead.Controls.Add(new Label { Text = "The report's outline (change any line)", AutoSize = true, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) });
        var newOutline = new LinkLabel { Text = "Make a new outline", AutoSize = true, Padding = new Padding(Ui.Px(8), 2, 0, 0) };
        newOutline.LinkClicked += NewOutline_LinkClicked;
        outlineHead.Controls.Add(newOutline);
        trayBody.Controls.Add(outlineHead);
        outline.TextChanged += Outline_TextChanged;
        trayBody.Controls.Add(outline);
        trayBody.Controls.Add(new Label
        {
            AutoSize = true,
            ForeColor = Ui.Note,
            MaximumSize = new Size(Ui.Px(520), 0),
            Text = SoloFree.FiguresLine("The figures are made from these views when you click Make it, in this order, with these captions; the writing follows the outline."),
        });
        // Runs after outline and newOutline are both in trayBody, and before the next bar is
        // added.
        SoloFree.ReportTop(trayBody, outline, newOutline);
        trayBody.Controls.Add(NextBar("Next: Make the report ›", 3));
        trayPage.Controls.Add(trayBody);
        StageScroll(trayBody);
        // StageScroll has already run on trayBody when this removal happens. It takes out the last
        // FlowLayoutPanel child that holds a button whose text starts with "Next:".
        trayBody.Controls.Remove(trayBody.Controls.Cast<Control>().LastOrDefault(c =>
            c is FlowLayoutPanel bar && bar.Controls.OfType<Button>().Any(b => b.Text.StartsWith("Next:"))));

        // The Report page: one scrolling page under a header with Back and Make it.
        var oldReport = reportPage.Controls.Cast<Control>().FirstOrDefault();
        if (oldReport != null) reportPage.Controls.Remove(oldReport);
        var reportScroll = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
        reportScroll.AutoScroll = false;
        reportScroll.HorizontalScroll.Maximum = 0;
        reportScroll.HorizontalScroll.Visible = false;
        reportScroll.AutoScroll = true;
        var reportHead = new Panel
        {
            Dock = DockStyle.Top,
            Height = Ui.Px(40),
            BackColor = Color.White,
            Padding = new Padding(Ui.Px(6), Ui.Px(4), Ui.Px(8), Ui.Px(4)),
        };
        reportHead.Controls.Add(new Label
        {
            Text = "Report",
            AutoSize = false,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
        });
        var makeTop = Card.Primary("Make it");
        makeTop.Dock = DockStyle.Right;
        makeTop.AccessibleName = "Make the report";
        tip.SetToolTip(makeTop, "Makes the report with the ticked figures, in this order, and the request below (the same as Make it further down)");
        makeTop.Click += MakeTop_Click;
        // The header's Make it copies the Enabled state and the Text of the make button each time
        // these change.
        make.EnabledChanged += (_, _) => MakeEnabledChanged(makeTop);
        make.TextChanged += (_, _) => MakeTextChanged(makeTop);
        var back = Card.Secondary("‹ Back to the results");
        back.Dock = DockStyle.Left;
        back.AccessibleName = "Back to the results";
        back.Click += Back_Click;
        reportHead.Controls.Add(makeTop);
        reportHead.Controls.Add(back);
        // The label was added first, and keeping it at the front makes it dock last. Docking goes
        // in reverse z-order, so Back takes the left, Make it takes the right, and the Fill label
        // gets the width between them.
        reportHead.Controls[0].BringToFront();

        // trayBody stops scrolling on its own and docks to the top with its natural height,
        // because reportScroll now does the scrolling for the whole page.
        trayBody.AutoScroll = false;
        trayBody.Dock = DockStyle.Top;
        trayBody.AutoSize = true;
        trayBody.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        trayBody.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        outputs.AutoScroll = false;
        outputs.AutoSize = true;
        outputs.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        // Only earlier content that is a TableLayoutPanel is kept; it is made top-docked and
        // auto-sized like trayBody.
        if (oldReport is TableLayoutPanel reportBody)
        {
            reportBody.AutoScroll = false;
            reportBody.Dock = DockStyle.Top;
            reportBody.AutoSize = true;
            reportBody.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            reportScroll.Controls.Add(reportBody);
        }
        // Top-docked controls added later dock first and so sit higher. trayBody, added after
        // reportBody, therefore appears above it in the scroll.
        reportScroll.Controls.Add(trayBody);
        PageWheel.Attach(reportScroll);
        reportPage.Controls.Add(reportScroll);
        // Adding the header after the Fill panel makes it dock first, so it takes the top
        // Ui.Px(40) and reportScroll fills the rest.
        reportPage.Controls.Add(reportHead);
        PinMake(reportPage, makeTop);

        reportPage.Text = "Report";
        resultPage.Text = "Results";
        // Results is added first and becomes the first tab; Report follows it.
        tabs.TabPages.Add(resultPage);
        tabs.TabPages.Add(reportPage);
        tabs.SelectedIndexChanged += Tabs_SelectedIndexChanged;
        verdictLine.Click += VerdictLine_Click;
        // Every chip in chipButtons shares one handler, which is attached once here.
        foreach (CheckBox chip in chipButtons) chip.CheckedChanged += ChipButton_CheckedChanged;
        FormClosed += PostWindow_FormClosed;
    }
}
