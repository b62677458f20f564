/*
 * Shows report progress in a status strip that is docked into the results page next to the Make
 * report row, and lists the AI's findings about the set-up in their own section. PinMake moves the
 * Make button into place and calls PinStatus, which builds the strip once and starts a half-second
 * clock. Each MakingTick reads the shared making* fields and the working folder's status.json and
 * marker files. While a run is busy, the strip shows its stage and elapsed time. When the run
 * ends, the strip either clears or reports a failure, unless MakingReady has already announced the
 * report. The rest keeps result sections compact, scrolls the results column and exposes state to
 * tests.
 */
using System.Drawing.Drawing2D;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.WinForms;

namespace Calsavel;

public sealed partial class PostWindow : Form
{
    /// <summary>Fills the AI's review of the set-up from the run's ai_setup_review.json, one line per finding.</summary>
    private void FillSetupReview(RunInfo? r)
    {
        // Layout is suspended once here and resumed in the finally block, so the early returns and
        // the logged exceptions all leave the panel laid out.
        soloSetupRev.SuspendLayout();
        try
        {
            // The panel is cleared and hidden first, so every early return leaves it empty instead
            // of showing the findings of a previous run.
            soloSetupRev.Controls.Clear();
            soloSetupRev.Visible = false;
            if (!AiReview.On() || r == null) return;
            // The job folder is tried before ResDir, and empty folder names are skipped; the first
            // folder that holds the file wins.
            var path = new[] { r.JobFolder, ResDir }
                .Where(d => !string.IsNullOrEmpty(d))
                .Select(d => Path.Combine(d, "ai_setup_review.json"))
                .FirstOrDefault(File.Exists);
            if (path == null) return;
            using var json = JsonDocument.Parse(File.ReadAllText(path));
            var findings = new List<(string Level, string Title, string Text)>();
            if (json.RootElement.TryGetProperty("findings", out var list) && list.ValueKind == JsonValueKind.Array)
            {
                foreach (var x in list.EnumerateArray())
                {
                    // A property that is missing or is not a string reads as "", so a numeric
                    // level behaves like an empty one.
                    string S(string p) => x.TryGetProperty(p, out var s) && s.ValueKind == JsonValueKind.String ? s.GetString()! : "";
                    // Findings without a title are dropped, while level and text may be empty.
                    if (S("title").Length > 0) findings.Add((S("level"), S("title"), S("text")));
                }
            }
            if (findings.Count == 0) return;
            var wd = Ui.Px(560);
            Label Add(string text, Color fore, Font? font)
            {
                // MaximumSize with height 0 caps the width at wd and lets AutoSize grow the
                // height, so long text wraps; UseMnemonic false keeps any & visible.
                var l = new Label { Text = text, AutoSize = true, MaximumSize = new Size(wd, 0), UseMnemonic = false, ForeColor = fore };
                if (font != null) l.Font = font;
                soloSetupRev.Controls.Add(l);
                return l;
            }
            Add(SetupHead, Card.Ink, SetupBold).Margin = new Padding(0, Ui.Px(6), 0, Ui.Px(2));
            foreach (var (level, title, text) in findings)
            {
                // Only the exact level "important" gets the warning sign and amber colour; any
                // other level, including "", gets a bullet in ink.
                var important = level == "important";
                Add((important ? "⚠ " : "• ") + title, important ? Ui.Amber : Card.Ink, SetupBold);
                if (text.Length > 0) Add(text, Card.Ink, null);
            }
            soloSetupRev.Visible = true;
        }
        catch (Exception ex) { Log.Write($"results checks: the set-up's review: {ex.Message}"); }
        finally { soloSetupRev.ResumeLayout(); }
    }

    internal (string? Title, bool Open, List<string>? Setup, List<string>? Ai) ChecksForTest
    {
        get
        {
            // With no "checks" section all four parts are null or false; otherwise the texts of
            // every control ChecksAll returns for the two panels are listed, skipping empty ones.
            if (!secs.TryGetValue("checks", out var sec)) return (null, false, null, null);
            return (sec.Row.Text, sec.Open,
                ChecksAll(soloSetupRev).Select(x => x.Text).Where(t => !string.IsNullOrEmpty(t)).ToList(),
                ChecksAll(aiRev).Select(x => x.Text).Where(t => !string.IsNullOrEmpty(t)).ToList());
        }
    }

    internal (string Line, string? Note, List<string> Buttons) MakingForTest =>
        (makingLine?.Text ?? "",
         makingNote != null && makingNote.Visible ? makingNote.Text : null,
         makingButtons.Where(b => b.Visible).Select(b => b.Text).ToList());

    internal Control? MakingStripForTest => makingStrip;

    internal Label? MakingLineForTest => makingLine;

    internal void MakingTickForTest() => MakingTick();

    /// <summary>
    /// First throws when no button carries that exact text, which fails the test at once.
    /// </summary>
    internal void MakingClickForTest(string text) => makingButtons.First(b => b.Text == text).PerformClick();

    /// <summary>Pins the report status strip above the given head control on the page and starts its clock.</summary>
    private void PinStatus(Control page, Control head)
    {
        try
        {
            // Once makingStrip is set, later calls do nothing, so the strip and its clock are
            // built only once per window.
            if (page == null || head == null || makingStrip != null) return;
            makingStrip = new Panel { Dock = DockStyle.Top, BackColor = Color.White, AccessibleName = "Report status" };
            makingLine = new Label
            {
                AutoSize = false, AutoEllipsis = true, UseMnemonic = false, Font = Card.F(9f, FontStyle.Bold),
                ForeColor = Card.Grey, TextAlign = ContentAlignment.MiddleLeft, AccessibleName = "What the report is doing"
            };
            // The note starts hidden; MakingSay shows it only while it has text.
            makingNote = new Label
            {
                AutoSize = false, AutoEllipsis = true, UseMnemonic = false, Font = Card.F(9f, FontStyle.Regular),
                ForeColor = Card.Grey, TextAlign = ContentAlignment.MiddleLeft, Visible = false
            };
            makingStrip.Controls.Add(makingLine);
            makingStrip.Controls.Add(makingNote);
            // A one-pixel rule along the bottom edge; MakingLayout's +1 in the height leaves room
            // for it.
            makingStrip.Paint += (s, e) =>
            {
                using var pen = new Pen(Card.Line);
                e.Graphics.DrawLine(pen, 0, makingStrip!.Height - 1, makingStrip.Width, makingStrip.Height - 1);
            };
            makingStrip.Resize += (s, e) => MakingLayout();
            page.Controls.Add(makingStrip);
            // The strip takes the head's former index, which pushes the head one place later;
            // Math.Max puts the strip at 0 when the head is not found on the page.
            page.Controls.SetChildIndex(makingStrip, Math.Max(0, page.Controls.IndexOf(head)));
            // This keeps the head at a higher child index than the strip, and WinForms docks from
            // the end of the collection, so the order of the two docked edges stays fixed.
            if (page.Controls.IndexOf(makingStrip) >= page.Controls.IndexOf(head))
                page.Controls.SetChildIndex(head, page.Controls.Count - 1);
            MakingLayout();
            // A click ticks at once, so the strip turns busy without waiting up to 500 ms for the
            // clock.
            make.Click += (s, e) => MakingTick();
            makingClock = new System.Windows.Forms.Timer { Interval = 500 };
            makingClock.Tick += (s, e) => { if (!IsDisposed) MakingTick(); };
            makingClock.Start();
            // Disposal stops and frees the clock, while closing only stops it; errors in either
            // are swallowed.
            Disposed += (s, e) =>
            {
                try { makingClock?.Stop(); makingClock?.Dispose(); }
                catch { }
            };
            FormClosed += (s, e) =>
            {
                try { makingClock?.Stop(); }
                catch { }
            };
        }
        catch (Exception ex) { Log.Write($"report status: {ex.Message}"); }
    }

    /// <summary>
    /// Falls back to 16 for the font height before the label exists.
    /// </summary>
    private int MakingLineH => (makingLine?.Font.Height ?? 16) + Ui.Px(8);

    /// <summary>
    /// Stacks the line, the note when it is visible, and then the visible buttons in rows that wrap
    /// at the content width, and finally sizes the strip to fit all of them.
    /// </summary>
    private void MakingLayout()
    {
        if (makingStrip == null) return;
        var pad = Ui.Px(8);
        // The width never drops below Ui.Px(60), even when the strip is narrower than its padding.
        var width = Math.Max(Ui.Px(60), makingStrip.ClientSize.Width - 2 * pad);
        var y = Ui.Px(2);
        var lineH = MakingLineH;
        makingLine!.SetBounds(pad, y, width, lineH);
        y += lineH;
        if (makingNote!.Visible)
        {
            makingNote.SetBounds(pad, y, width, lineH);
            y += lineH;
        }
        var x = pad;
        var rowH = 0;
        var any = false;
        foreach (var b in makingButtons.Where(b => b.Visible))
        {
            var size = b.GetPreferredSize(Size.Empty);
            // A button is clamped to the content width, so even the first button of a row fits.
            size.Width = Math.Min(size.Width, width);
            // The x > pad test keeps the first button on every row; any later button that would
            // pass the right edge starts a new row below the tallest button so far.
            if (x > pad && x + size.Width > pad + width)
            {
                x = pad;
                y += rowH + Ui.Px(4);
                rowH = 0;
            }
            b.SetBounds(x, y, size.Width, size.Height);
            x += size.Width + Ui.Px(6);
            rowH = Math.Max(rowH, size.Height);
            any = true;
        }
        // With buttons, the bottom is the last row plus a gap; without buttons it is just below
        // the text. The +1 is the bottom rule.
        var height = (any ? y + rowH + Ui.Px(6) : y + Ui.Px(2)) + 1;
        // Height is set only when it changes, because setting it raises Resize, which calls this
        // method again; the check ends that loop.
        if (makingStrip.Height != height) makingStrip.Height = height;
    }

    /// <summary>
    /// Changes only the properties that differ, and lays out again only when the note's visibility
    /// flips, since only that changes the strip's height.
    /// </summary>
    private void MakingSay(string line, Color fore, string? note = null)
    {
        if (makingLine == null) return;
        if (makingLine.Text != line) makingLine.Text = line;
        if (makingLine.ForeColor != fore) makingLine.ForeColor = fore;
        // Both labels use ellipsis, so the tooltips carry the full text; an empty text removes the
        // tooltip.
        tip.SetToolTip(makingLine, string.IsNullOrEmpty(line) ? null : line);
        var hasNote = !string.IsNullOrEmpty(note);
        if (makingNote!.Text != (note ?? "")) makingNote.Text = note ?? "";
        tip.SetToolTip(makingNote, hasNote ? note : null);
        if (makingNote.Visible != hasNote)
        {
            makingNote.Visible = hasNote;
            MakingLayout();
        }
    }

    /// <summary>
    /// Replaces the whole button set: old buttons are removed and disposed, then one button is
    /// added per file. A null or empty list just clears the set.
    /// </summary>
    private void MakingButtons(IList<string>? files)
    {
        Button Add(string text, Action act, string tipText)
        {
            var btn = new Button { Text = text, AutoSize = true, UseMnemonic = false, AccessibleName = text };
            Card.AsSecondary(btn);
            tip.SetToolTip(btn, tipText);
            // Clicks run through Guard rather than calling the popup directly.
            btn.Click += (s, e) => Guard(() => act());
            makingStrip!.Controls.Add(btn);
            makingButtons.Add(btn);
            return btn;
        }
        foreach (var b in makingButtons)
        {
            makingStrip!.Controls.Remove(b);
            b.Dispose();
        }
        makingButtons.Clear();
        if (files != null && files.Count > 0)
        {
            foreach (var f in files)
            {
                var p = f;
                Add(ShowWords(p), () => SoloReadyPopup.Open(p), SoloReadyPopup.ShowTip(p));
            }
        }
        MakingLayout();
    }

    /// <summary>
    /// The run counts as busy while figures are being made or makingDir is set. makingSince marks
    /// the start of a busy spell, and makingWatched remembers the last folder, so the first idle
    /// tick can still judge that folder after makingDir is cleared.
    /// </summary>
    private void MakingTick()
    {
        if (makingLine == null || IsDisposed) return;
        if (makingFigures || makingDir != null)
        {
            // On the first busy tick, the clock starts, the ready flag resets and buttons left
            // from an earlier run are removed.
            if (makingSince == null)
            {
                makingSince = DateTime.UtcNow;
                makingReady = false;
                MakingButtons(null);
            }
            if (makingDir != null) makingWatched = makingDir;
            MakingSay(MakingStage() + " " + Elapsed(DateTime.UtcNow - makingSince.Value), Card.Blue);
            return;
        }
        if (makingSince == null) return;
        // Clearing makingSince makes the end-of-run handling below run on one tick only.
        makingSince = null;
        var dir = makingWatched;
        makingWatched = null;
        // MakingReady has already shown the ready popup, so the strip is left as it is.
        if (makingReady) return;
        MakingButtons(null);
        // No folder was watched, meaning only figures were made, so the line simply clears.
        if (dir == null)
        {
            MakingSay("", Card.Grey);
            return;
        }
        // A vanished folder or a "cancel" marker file reads as a stop the user asked for, not as a
        // failure.
        if (!Directory.Exists(dir) || File.Exists(Path.Combine(dir, "cancel")))
        {
            MakingSay("Stopped.", Card.Grey);
            return;
        }
        // Retry clicks Make only when no run is active and the window still exists.
        void TryAgain()
        {
            if (makingDir == null && !IsDisposed) make.PerformClick();
        }
        var st = Status(dir);
        // A "failed" status gives an amber line, a flash and a failure popup that offers Try
        // again.
        if ((string?)st?["status"] == "failed")
        {
            var line = FailLine((string?)st?["note"]);
            MakingSay(line, Ui.Amber);
            SoloAttention.Flash(this);
            SoloReadyPopup.Failed(this, "report", line, SoloEngineWords.Say((string?)st?["note"]), "Try again", TryAgain);
            return;
        }
        if ((string?)st?["status"] == "done")
        {
            // A "done" status is still checked against the files actually delivered to the report
            // folder.
            var nothing = DoneButNothing(dir, UserSettings.Load().ReportDir);
            if (nothing != null)
            {
                Log.Write($"report: {Path.GetFileName(dir)} ended done with nothing delivered: {nothing}");
                MakingSay(nothing, Ui.Amber);
                SoloAttention.Flash(this);
                SoloReadyPopup.Failed(this, "report", nothing, SoloEngineWords.Say((string?)st?["note"]), "Try again", TryAgain);
                return;
            }
        }
        // Every other outcome clears the line: a delivered report, a missing status.json or any
        // other status.
        MakingSay("", Card.Grey);
    }

    /// <summary>For a run the writer called done: what went wrong when none of the asked files was written or they
    /// were not copied to the report folder, or null when the report was delivered.</summary>
    public static string? DoneButNothing(string? dir, string? reportFolder)
    {
        try
        {
            // A null result means "nothing to report", so a missing folder and any unexpected
            // exception both give null.
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return null;
            var asked = new List<string>();
            try
            {
                // Formats come from request.json; an unreadable or malformed file is ignored, and
                // pdf plus docx are assumed.
                if ((JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "request.json"))) as JsonObject)?["formats"] is JsonArray list)
                    asked.AddRange(list.Select(x => (string?)x).Where(x => !string.IsNullOrEmpty(x))!);
            }
            catch { }
            if (asked.Count == 0) asked.AddRange(new[] { "pdf", "docx" });
            // Each format f counts as written when Report.f exists. For example, asked
            // ["pdf","pptx"] with only Report.pdf gives written ["pdf"].
            var written = asked.Where(f => File.Exists(Path.Combine(dir, "Report." + f))).ToList();
            var copied = File.Exists(Path.Combine(dir, "copied.txt"));
            // Delivery needs both a written file and the copied.txt marker.
            if (written.Count > 0 && copied) return null;
            // A request made only of mp4 or gif formats also counts when a video*.mp4 file exists.
            // For example, asked ["gif"] with video1.mp4 and copied.txt present gives null.
            var video = written.Count == 0 && asked.All(f => f == "mp4" || f == "gif")
                && Directory.GetFiles(dir, "video*.mp4").Length != 0;
            if (video && copied) return null;
            // A video that was not copied also lands here, because written is still empty.
            if (written.Count == 0)
                return FailLine("none of the files you asked for was written by the report writer.");
            return FailLine("the report was written, but it could not be copied to your report folder (" + reportFolder
                + "). Check that this folder exists and can be written (Settings).");
        }
        catch { return null; }
    }

    /// <summary>
    /// Returns null when status.json is missing, cannot be parsed or is not a JSON object.
    /// </summary>
    private static JsonObject? Status(string dir)
    {
        try { return JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "status.json"))) as JsonObject; }
        catch { return null; }
    }

    /// <summary>
    /// Worked case: if Say gives "disk full", the result is "Could not be made: disk full. Make it
    /// again." The suffix is left off when the reason already says how to remake the report or
    /// mentions Settings.
    /// </summary>
    public static string FailLine(string? note)
    {
        var why = (SoloEngineWords.Say(note) ?? "").Trim();
        if (why.Length == 0) why = "the report writer gave no reason.";
        if (!why.EndsWith(".") && !why.EndsWith("!") && !why.EndsWith("?")) why += ".";
        var saysWhat = why.Contains("Make it again") || why.Contains("Make the report again")
            || why.Contains("Make it ") || why.Contains("Settings");
        return "Could not be made: " + why + (saysWhat ? "" : " Make it again.");
    }

    /// <summary>
    /// Figure making always reads as making pictures; otherwise the stage comes from status.json
    /// and the "taken" and answer.json marker files.
    /// </summary>
    private string MakingStage()
    {
        if (makingFigures || makingDir == null) return "Making the pictures…";
        return StageWords(Status(makingDir), File.Exists(Path.Combine(makingDir, "taken")),
            File.Exists(Path.Combine(makingDir, "answer.json")));
    }

    /// <summary>
    /// Order decides: a question status wins, then step keywords in the order below, so the step
    /// "Writing the PDF" gives "Building the PDF…", not "Writing the text…". With no status, the
    /// taken marker tells starting apart from waiting.
    /// </summary>
    public static string StageWords(JsonObject? st, bool taken, bool answered)
    {
        if (st == null) return taken ? "Starting…" : "Waiting to start…";
        var status = (string?)st["status"] ?? "";
        var stage = (string?)st["stage"] ?? "";
        var step = ((string?)st["step"] ?? "").ToLowerInvariant();
        if (status == "question")
            return answered ? "Writing the text…" : "The AI has a question: answer it under Made so far.";
        if (step.Contains("pdf")) return "Building the PDF…";
        if (step.Contains("word")) return "Building the Word file…";
        if (step.Contains("powerpoint")) return "Building the PowerPoint file…";
        if (step.Contains("writing the files") || stage == "files") return "Building the files…";
        if (step.Contains("video")) return "Making a video…";
        if (step.Contains("picture") || stage == "pictures") return "Making the pictures…";
        if (stage == "writing" || step.Contains("writing")) return "Writing the text…";
        if (stage == "reading" || step.Contains("reading")) return "Reading the run…";
        return "Working…";
    }

    /// <summary>
    /// A negative span shows as 0 s. For example, 125 s gives "2 min 05 s" and 59 s gives "59 s".
    /// </summary>
    public static string Elapsed(TimeSpan t)
    {
        var secs = Math.Max(0, (int)t.TotalSeconds);
        if (secs >= 60) return $"{secs / 60} min {secs % 60:00} s";
        return $"{secs} s";
    }

    /// <summary>
    /// Setting makingReady makes the next idle tick stop at its makingReady check, so status.json
    /// cannot replace the ready popup with a failure line.
    /// </summary>
    private void MakingReady(IList<string> files)
    {
        if (makingLine == null) return;
        makingReady = true;
        string? request = null;
        try
        {
            // When makingDir is null, the path is just the file name, but the null check skips
            // reading it.
            var path = Path.Combine(makingDir ?? "", "request_line.txt");
            if (makingDir != null && File.Exists(path)) request = File.ReadAllText(path).Trim();
        }
        catch { }
        MakingSay("", Card.Grey);
        MakingButtons(null);
        SoloAttention.Flash(this);
        SoloReadyPopup.Ready(this, "report", files, request);
    }

    /// <summary>Whether the note's text needs more than two and a half lines in the given width (or there is no room).</summary>
    internal static bool NoteBelow(Label note, int room)
    {
        // Blank text never needs room below, and zero or negative room always does.
        if (string.IsNullOrWhiteSpace(note.Text)) return false;
        if (room <= 0) return true;
        var lineH = TextRenderer.MeasureText("Ag", note.Font).Height;
        // The limit is 2.5 "Ag" line heights in integer pixels. For example, with a 15 px line, 37
        // px is the limit, so a three-line wrap of 45 px returns true.
        return TextRenderer.MeasureText(note.Text, note.Font, new Size(room, 0), TextFormatFlags.WordBreak).Height
            > 2 * lineH + lineH / 2;
    }

    /// <summary>
    /// Always returns null with a fixed result text; doc is not read.
    /// </summary>
    public static string? GeometryJs(CadShape.PartDocument? doc, out string result)
    {
        result = "none: the 3D view draws the run's own surface (Solo)";
        return null;
    }

    /// <summary>The one shown, or null when it is closed.</summary>
    public static PostWindow? Current => current is { IsDisposed: false } c ? c : null;

    /// <summary>The run the 3D view and the sections are showing.</summary>
    public RunInfo? ShownRun => run;

    internal static string MeshDirOf(RunInfo r)
    {
        return MeshDir(r);
    }

    /// <summary>Puts the page's one Make report button in the row of the build-time copy and pins the status strip
    /// above that row.</summary>
    private void PinMake(Control page, Button makeTop)
    {
        // If makeTop has no parent row, the method stops after hiding it: Make stays where it was
        // and no status strip is pinned.
        try
        {
            makeTop.Visible = false;                  // the build-time copy; the designer's own one stands instead
            make.AccessibleName = "Make the report";
            if (makeTop.Parent is not { } row) return;
            // Make is taken from its current parent before being docked right in the row.
            make.Parent?.Controls.Remove(make);
            make.Dock = DockStyle.Right;
            make.AutoSize = true;
            make.Margin = new Padding(0);
            row.Controls.Add(make);
            (row.Controls.OfType<Label>().FirstOrDefault())?.BringToFront();
            tip.SetToolTip(make, "Makes the report with the ticked figures, in this order, and the request on this page");
            PinStatus(page, row);
        }
        catch (Exception ex) { Log.Write($"report page: {ex.Message}"); }
    }

    internal Button MakeForTest => make;
    internal (string Text, List<string> Buttons, bool Answered)? ReadyForTest { get; }
    internal int ReadySaidForTest { get; private set; }

    #region Report ready

    // The popup's words, under the report's names.
    public static string ShowWords(string path) => SoloReadyPopup.ShowWords(path);

    public static void ShowInFolder(string path) => SoloReadyPopup.ShowInFolder(path);

    /// <summary>Called when the report writer has placed the report's files.</summary>
    internal void ReportReady(IList<string> placed)
    {
        // When no placed file survives InOrder, nothing is shown.
        var real = SoloReadyPopup.InOrder(placed);
        if (real.Count == 0) return;
        // A failure to show the report page is ignored, so the popup below still appears.
        try { ShowReport(true); }
        catch { }
        ReadySaidForTest++;
        Log.Write($"report ready: {real.Count} file(s) in {Path.GetDirectoryName(real[0])}, said by the popup");
        try { MakingReady(real); }
        catch (Exception ex) { Log.Write($"report ready (popup): {ex.Message}"); }
    }

    /// <summary>
    /// Captures the current view as the only figure and returns one entry for it, or an empty list
    /// when the capture or the write fails. The progress note is cleared in every case.
    /// </summary>
    private async Task<List<object>> ScreenFigure(string dir)
    {
        var figs = new List<object>();
        try
        {
            Directory.CreateDirectory(Path.Combine(dir, "figures"));
            aiNote.Text = "Making figure 1 of 1: The view on screen…";
            var bytes = await Picture(1920, 1080, "The view on screen", "The view on screen", false);
            Disk.WriteAllBytes(Path.Combine(dir, "figures", "fig1.png"), bytes);
            // The figure path is relative to dir and uses a forward slash.
            figs.Add(new { id = "fig1", path = "figures/fig1.png", title = "The view on screen", caption = "The view on screen" });
            Log.Write("report: the view on screen is figure 1 (no view saved for the report)");
        }
        catch (Exception ex) { Log.Write($"report: the view on screen: {ex.Message}"); }
        finally { aiNote.Text = ""; }
        return figs;
    }

    #endregion

    #region Result sections (PostWindow)

    /// <summary>
    /// A table or flow panel counts only if it holds something itself; any other child counts when
    /// SoloRunFit.Own accepts it.
    /// </summary>
    private static bool Holds(Control body)
    {
        return body.Controls.Cast<Control>().Any(c => SoloRunFit.Own(c)
            && (c is TableLayoutPanel or FlowLayoutPanel ? Holds(c) : true));
    }
    // Each section keeps only the room its content needs: one with nothing in it hides its title row and body,
    // and the saved views section closes when no plain view is saved.
    private void SectionsCompact()
    {
        try
        {
            foreach (var kv in secs)
            {
                var has = Holds(kv.Value.Body);
                // Visibility is written only when it differs from SoloRunFit.Own's answer.
                if (SoloRunFit.Own(kv.Value.Row) != has) kv.Value.Row.Visible = has;
                // An empty section hides its body; a section that has content and is open shows
                // its body again.
                if (!has && SoloRunFit.Own(kv.Value.Body)) kv.Value.Body.Visible = false;
                else if (has && kv.Value.Open && !SoloRunFit.Own(kv.Value.Body)) kv.Value.Body.Visible = true;
            }
            // The saved views section closes when no saved view has a null Kind, and its title is
            // refreshed.
            if (secs.TryGetValue("saved", out var sv) && sv.Open &&
                (store?.Views.Count(v => v.Kind == null) ?? 0) == 0)
            { sv.Open = false; sv.Body.Visible = false; SectionTitle("saved"); }
        }
        catch (Exception ex) { Log.Write($"results sections: {ex.Message}"); }
    }

    /// <summary>Scrolls the results column down by one wheel notch; cssPx is the notch distance in CSS pixels.</summary>
    internal void ColumnWheel(int cssPx)
    {
        try
        {
            // The results column is the page's first TableLayoutPanel; a zero distance does
            // nothing.
            var col = ((Control)resultPage!).Controls.OfType<TableLayoutPanel>().FirstOrDefault();
            if (col == null || cssPx == 0) return;
            // CSS pixels are converted at 96 dpi. For example, 100 CSS px at 144 dpi gives 150
            // device px.
            var px = (int)Math.Round(cssPx * this.DeviceDpi / 96.0);
            // WinForms reads AutoScrollPosition as negative but sets it as positive, hence the
            // negation. For example, a reading of -300 plus 150 sets 450.
            col.AutoScrollPosition = new Point(0, -col.AutoScrollPosition.Y + px);
            // The visible-section report is refreshed after every scroll.
            SoloTellVisible();
        }
        catch (Exception ex) { Log.Write($"results column wheel: {ex.Message}"); }
    }

    internal List<(string Title, bool Visible)> SectionsForTest => secs.Values.Select(s => (s.Title, SoloRunFit.Own(s.Row))).ToList();

    #endregion
}
