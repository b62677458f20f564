using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Calsavel;

/// <summary>
/// "A report is ready" popup. Small, topmost, does not take the focus. It names
/// where the files landed and offers a button for each file, such as "Show the PDF",
/// with a "Show in folder" link beside it. On a failure it says what went wrong,
/// with the whole text behind "Why?". Only one is on screen at a time; the next
/// waits and then shows where the last one stood.
/// </summary>
public sealed class SoloReadyPopup : Form
{
    /// <summary>The popup's heading. One place for it, so the tests and the window agree.</summary>
    public const string ReportReady = "Your report is ready";

    /// <summary>A video's heading.</summary>
    public const string VideoReady = "Your video is ready";

    // Buttons the tests click by name.
    /// <summary>Closes the popup.</summary>
    public const string CloseWords = "Close";

    /// <summary>Opens the closed why.</summary>
    public const string WhyWords = "Why?";

    /// <summary>Shows the file selected in its folder.</summary>
    public const string InFolderWords = "Show in folder";

    /// <summary>Opens a sent video's frames in Explorer.</summary>
    public const string ShowFramesWords = "Show the frames";

    /// <summary>Lower is more likely to be missed; the first file of the lowest is the default button.</summary>
    private static readonly string[] PreferredTypes = [".pdf", ".docx", ".pptx", ".html", ".htm", ".mp4", ".gif", ".webm"];

    /// <summary>Windows' ERROR_NO_ASSOCIATION: no program is registered for the verb asked.</summary>
    private const int NoAssociation = 1155;

    /// <summary>The longest path the shell calls take.</summary>
    private const int MaxPath = 260;

    /// <summary>WS_EX_TOPMOST.</summary>
    private const int WsExTopmost = 0x00000008;

    private static SoloReadyPopup? current;
    private static Point? lastAt; // Where the one on screen stood, so the next starts where it stood.

    /// <summary>Set by a test: the shell and the screen's working area, as the popup would see them.</summary>
    internal static Func<(Rectangle shell, Rectangle area)>? TestPlace;

    private readonly List<Button> buttons = [];
    private readonly List<LinkLabel> links = [];
    private readonly Label lineLabel;
    private readonly ToolTip tip = new SoloToolTip { ShowAlways = true };
    private readonly TextBox? whyBox;
    private readonly LinkLabel? whyLink;
    private int wide; // The width the error's lines wrap to.
    private bool refitting;
    private Action? gone;
    private bool goneDone;
    private bool whyOpen;
    private Point? placeAt;

    private SoloReadyPopup(string kind, bool success, string heading, string line, string? note,
        List<(string Word, Action? Do, string? ToolTip, string? Path)> files, string? why)
    {
        Kind = kind;
        Success = success;
        Heading = heading;
        Line = line;
        Note = note;
        Why = why;
        Text = heading;
        AccessibleName = heading;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowIcon = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;
        AutoScaleMode = AutoScaleMode.None;
        BackColor = Color.White;
        KeyPreview = true;
        Font = Card.F(9.5f);
        int textWidth = Ui.Px(460);

        var panel = new TableLayoutPanel
        {
            ColumnCount = 1,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(Ui.Px(16), Ui.Px(14), Ui.Px(16), Ui.Px(12)),
            Margin = new Padding(0),
        };

        panel.Controls.Add(new Label
        {
            Text = heading, AutoSize = true, UseMnemonic = false,
            Font = Card.F(12f, FontStyle.Bold),
            ForeColor = success ? Color.FromArgb(27, 94, 32) : Color.FromArgb(138, 75, 0),
            Margin = new Padding(0, 0, 0, Ui.Px(6)),
            MaximumSize = new Size(textWidth, 0),
        });
        if (!success)
        {
            // An error is a sentence the man reads, so it wraps onto its own lines
            // instead of being cut off with "…".
            lineLabel = new Label
            {
                Text = line ?? "",
                AutoSize = true,
                UseMnemonic = false,
                ForeColor = Card.Ink,
                MaximumSize = new Size(textWidth, 0),
                Margin = new Padding(0, 0, 0, Ui.Px(4)),
            };
        }
        else
        {
            // The good popup truncates the one line it has, with the whole path in
            // the tooltip, so the note and the buttons below it keep their place.
            lineLabel = new Label
            {
                Text = line ?? "",
                AutoSize = false, // so the width can be set
                AutoEllipsis = true,
                UseMnemonic = false,
                ForeColor = Card.Grey,
                Width = textWidth,
                Height = Card.F(9.5f).Height + Ui.Px(4), // a stable height whatever one line is said, with descent room
                Margin = new Padding(0, 0, 0, Ui.Px(4)),
            };
        }
        // The tooltip carries the full line, because the success label may cut it short.
        tip.SetToolTip(lineLabel, line);
        panel.Controls.Add(lineLabel);

        if (!string.IsNullOrWhiteSpace(note))
            panel.Controls.Add(new Label
            {
                Text = note, AutoSize = true, UseMnemonic = false, ForeColor = Card.Ink,
                MaximumSize = new Size(textWidth, 0),
                Margin = new Padding(0, Ui.Px(2), 0, Ui.Px(4)),
            });

        if (why != null)
        {
            // Closed: the one line says what went wrong already. Opened: the whole text.
            whyLink = new LinkLabel
            {
                Text = WhyWords, AutoSize = true,
                Margin = new Padding(0, 0, 0, Ui.Px(4)),
                AccessibleName = WhyWords,
            };
            whyLink.LinkClicked += (_, _) => ToggleWhy();
            whyBox = new TextBox
            {
                Text = why,
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                Width = textWidth, Height = Ui.Px(90),
                Visible = false, BackColor = Color.FromArgb(247, 248, 250), BorderStyle = BorderStyle.FixedSingle,
                AccessibleName = "Why: the whole text",
            };
            panel.Controls.Add(whyLink);
            panel.Controls.Add(whyBox);
        }

        var row = new FlowLayoutPanel
        {
            AutoSize = true, WrapContents = true,
            Margin = new Padding(0, Ui.Px(8), 0, 0),
            MaximumSize = new Size(textWidth, 0),
        };
        foreach (var (word, action, toolTip, path) in files)
        {
            var button = new Button
            {
                Text = word, AutoSize = true, UseMnemonic = false, AccessibleName = word,
                Margin = new Padding(0, 0, Ui.Px(8), Ui.Px(4)),
                MinimumSize = new Size(Ui.Px(110), Ui.Px(30)),
            };
            // The first button added gets the primary look. With the default-button rule below,
            // that is the first file in InOrder order, or the fix.
            if (buttons.Count == 0) Card.AsPrimary(button); else Card.AsSecondary(button);

            if (toolTip != null) tip.SetToolTip(button, toolTip);
            if (path == null)
            {
                // A button with no file runs its action; on a failure it then closes the popup.
                var act = action!;
                // Only Failed builds entries with no path, and it adds one only when its action is
                // non-null. A throwing action is logged, and on a failure the popup still closes.
                button.Click += (_, _) => { try { act(); } catch (Exception ex) { Log.Write("ready popup: " + ex.Message); } if (!success) CloseNow(); };
                row.Controls.Add(button);
                buttons.Add(button);
            }
            else
            {
                // One file gets a second, lower control beside it, opening its folder
                // with the file selected. The main button stays the primary, while
                // leaving the folder a click away.
                var target = path;
                button.Margin = new Padding(0, 0, Ui.Px(4), 0);
                button.Click += (_, _) =>
                {
                    string? why2 = null;
                    try { why2 = TryOpen(target); }
                    catch (Exception ex) { Log.Write("ready popup: " + ex.Message); why2 = NotOpenedLine(target); }
                    // A file that opened closes the popup. One that did not keeps the popup up
                    // with the reason in place of the folder line.
                    if (why2 == null) { CloseNow(); return; }
                    Say(why2); // The man sees why the file did not open.
                };
                var inFolder = new LinkLabel
                {
                    Text = InFolderWords, AutoSize = true, UseMnemonic = false,
                    AccessibleName = "Show in folder: " + Path.GetFileName(target),
                    LinkColor = Card.Grey, ActiveLinkColor = Card.Ink, LinkBehavior = LinkBehavior.HoverUnderline,
                    Margin = new Padding(0, Ui.Px(8), Ui.Px(12), 0),
                    TabStop = true,
                };
                tip.SetToolTip(inFolder, InFolderTip(target));
                inFolder.LinkClicked += (_, _) =>
                {
                    try { ShowInFolder(target); }
                    catch (Exception ex) { Log.Write("ready popup: " + ex.Message); }
                    // The popup closes even if Explorer could not be started; that failure is only
                    // logged.
                    CloseNow();
                };
                var pair = new FlowLayoutPanel
                {
                    AutoSize = true, WrapContents = false,
                    Margin = new Padding(0, 0, 0, Ui.Px(4)),
                    Padding = new Padding(0),
                };
                pair.Controls.Add(button);
                pair.Controls.Add(inFolder);
                row.Controls.Add(pair);
                buttons.Add(button);
                links.Add(inFolder);
            }
        }
        var close = new Button
        {
            Text = CloseWords, AutoSize = true, UseMnemonic = false, AccessibleName = CloseWords,
            Margin = new Padding(0, 0, 0, Ui.Px(4)),
            MinimumSize = new Size(Ui.Px(90), Ui.Px(30)),
            // Esc cancels.
            DialogResult = DialogResult.Cancel,
        };
        Card.AsSecondary(close);
        close.Click += (_, _) => CloseNow();
        row.Controls.Add(close);
        buttons.Add(close);
        panel.Controls.Add(row);

        Controls.Add(panel);
        // The list always has at least Close, so index 0 exists.
        AcceptButton = buttons[0];
        CancelButton = close;

        wide = textWidth;
        Refit();
        // After the fit, the panel is put back at the top-left of the client area.
        panel.Location = Point.Empty;
    }

    /// <summary>What was made: "report" or "video".</summary>
    public string Kind { get; }

    /// <summary>True when the thing was made, and the heading is in green. False is every failure and is in amber.</summary>
    public bool Success { get; }

    /// <summary>The heading, kept so the tests read what the screen said.</summary>
    public string Heading { get; }

    /// <summary>The one line under the heading.</summary>
    public string? Line { get; }

    /// <summary>The note before the buttons. Null when there is none, which is every failure.</summary>
    public string? Note { get; }

    /// <summary>The whole error text, behind the closed why on an error; null on a success, which has none.</summary>
    public string? Why { get; }

    /// <summary>The button words in the order they sit, so the tests read what the man sees.</summary>
    public List<string> ButtonWords => [.. buttons.Select(b => b.Text)];

    /// <summary>The <b>Show in folder</b> links, one beside each file's button, for the tests.</summary>
    internal List<LinkLabel> LinksForTest => links;

    private void Say(string said)
    {
        if (IsDisposed) return;
        // The success line is a fixed single line with an ellipsis. It is turned into a wrapping
        // label, at the same 460 width, so the whole reason shows.
        lineLabel.AutoEllipsis = false;
        lineLabel.AutoSize = true;
        lineLabel.MaximumSize = new Size(Ui.Px(460), 0);
        lineLabel.ForeColor = Card.Ink;
        lineLabel.Text = said;
        tip.SetToolTip(lineLabel, said);
        // Same size approach as opening the why.
        ClientSize = new Size(ClientSize.Width, ((TableLayoutPanel)Controls[0]).GetPreferredSize(Size.Empty).Height);
        Place(keepTop: true);
    }

    /// <summary>The one line, for the tests.</summary>
    internal Label LineLabelForTest => lineLabel;

    /// <summary>The tooltip engine, so a test can put it on a screen.</summary>
    internal ToolTip TipForTest => tip;

    /// <summary>Clicks the button that says <paramref name="text"/>.</summary>
    internal void ClickForTest(string text) => buttons.First(b => b.Text == text).PerformClick();

    /// <summary>Opens (or closes) the why, as the man's link does.</summary>
    internal void WhyForTest() => ToggleWhy();

    /// <summary>Whether the why is open, for a test.</summary>
    internal bool WhyShownForTest => whyOpen;

    /// <summary>The popup shows without taking the focus from the window the man works in.</summary>
    protected override bool ShowWithoutActivation => true;

    /// <summary>Keeps the popup above other windows.</summary>
    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            // OR keeps the styles the base class set and adds topmost.
            cp.ExStyle |= WsExTopmost;
            return cp;
        }
    }

    /// <summary>The extended style the window is created with, so a test can ask it the same way the desktop does.</summary>
    internal int ExStyleForTest => CreateParams.ExStyle;

    /// <summary>The popup on screen, or null.</summary>
    internal static SoloReadyPopup? Current => current == null || current.IsDisposed ? null : current;

    /// <summary>Popups waiting their turn, for the tests.</summary>
    internal static int Waiting => waiting.Count;

    /// <summary>
    /// Clears what is waiting, the popup on screen and the last place it stood, for the
    /// tests, so the next test starts with an empty queue.
    /// </summary>
    internal static void ResetForTest()
    {
        waiting.Clear();
        // Disposing can throw if the popup is already gone; that is ignored here.
        try { current?.Dispose(); } catch { /* gone already */ }
        current = null;
        lastAt = null;
    }

    /// <summary>The heading for something made.</summary>
    /// <param name="what">"video" gives <see cref="VideoReady" />; anything else is read as a report.</param>
    /// <returns><see cref="VideoReady" /> or <see cref="ReportReady" />.</returns>
    public static string ReadyWords(string what) => what == "video" ? VideoReady : ReportReady;

    /// <summary>The amber heading, <c>Your report could not be made</c> or <c>Your video could not be made</c>.</summary>
    public static string NotMade(string what) => "Your " + what + " could not be made";

    /// <summary>The line saying which folder the files landed in.</summary>
    public static string Where(string folder) => "In " + folder;

    /// <summary>The words on a file's button, by its type.</summary>
    public static string ShowWords(string path)
    {
        var ext = Path.GetExtension(path ?? "").ToLowerInvariant();
        return ext switch
        {
            ".pdf" => "Show the PDF",
            ".docx" => "Show the Word file",
            ".pptx" => "Show the PowerPoint file",
            ".html" or ".htm" => "Show the web page",
            ".mp4" => "Show the video",
            ".gif" => "Show the GIF",
            ".webm" => "Show the WebM video",
            _ => "Show " + Path.GetFileName(path), // Something the popup does not know: its name, rather than a wrong type word.
        };
    }

    /// <summary>The buttons in the order a man picks one from: a PDF first, then a Word file, then a PowerPoint one, then the other known types; anything else comes last. Within a type the files go by name, so the default button is the PDF.</summary>
    public static List<string> InOrder(IEnumerable<string> files)
    {
        // Types missing from PreferredTypes sort as 99, after all eight known ones. Empty and null
        // names are dropped. For example, z.zip, b.docx, a.pdf gives a.pdf, b.docx, z.zip. Names
        // equal apart from case keep their incoming order, because OrderBy is stable.
        return [.. (files ?? Enumerable.Empty<string>()).Where(f => !string.IsNullOrEmpty(f))
            .OrderBy(f => { int i = Array.IndexOf(PreferredTypes, Path.GetExtension(f).ToLowerInvariant()); return i < 0 ? 99 : i; })
            .ThenBy(f => f, StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>What the tooltip says a button will do to <paramref name="path" />: which file it opens and with which kind of program.</summary>
    public static string ShowTip(string path) => "Opens " + Path.GetFileName(path) + " in this PC's program for " + TypeWords(path);

    /// <summary>What <b>Show in folder</b> does for this file, with the folder named.</summary>
    public static string InFolderTip(string path) => "Shows " + Path.GetFileName(path) + " selected in its folder (" + Path.GetDirectoryName(path) + ")";

    private static string TypeWords(string path)
    {
        var ext = Path.GetExtension(path ?? "").ToLowerInvariant();
        return ext switch
        {
            ".pdf" => "PDF files",
            ".docx" => "Word files",
            ".pptx" => "PowerPoint files",
            ".html" or ".htm" => "web pages",
            ".mp4" or ".webm" => "videos",
            ".gif" => "GIF pictures",
            _ => (ext.Length > 1 ? ext[1..].ToUpperInvariant() : "these") + " files",
        };
    }

    /// <summary>The line when Windows refused to open a file that is there.</summary>
    public static string NotOpenedLine(string path) => Path.GetFileName(path) + " could not be opened on this PC. Use Show in folder to find the file.";

    /// <summary>The line when the file has moved or been deleted.</summary>
    public static string GoneLine(string path) => Path.GetFileName(path) + " is no longer there (moved or deleted). Use Show in folder to see its folder.";

    /// <summary>Opens <paramref name="path" /> and returns null, or the sentence naming why, when Windows could not.</summary>
    public static string? TryOpen(string path)
    {
        try
        {
            // A missing or empty path gives the gone line, not the refused one.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                Log.Write("open file: " + path + ": not there, not opened");
                return GoneLine(path);
            }

            // A file type with no "open" verb registered is tried again with its
            // default verb.
            var target = ShellPath(path);
            var verb = "verb open";
            // The call is retried with its flag set only for a missing association; any other
            // failure reaches the outer catch and gives the not-opened line.
            try { Ui.OpenFile(target, false); }
            catch (Win32Exception e) when (e.NativeErrorCode == NoAssociation)
            {
                verb = "its default verb, no verb open for " + Path.GetExtension(path);
                Ui.OpenFile(target, true);
            }

            // The log says which verb and which name of the file Windows was given.
            Log.Write("open file: " + path + ": handed to Windows (" + verb + (target != path ? ", as " + target : "") + ")");
            return null;
        }
        catch (Exception ex)
        {
            Log.Write("open file: " + path + ": could not be opened: " + ex.Message);
            return NotOpenedLine(path);
        }
    }

    /// <summary>
    /// Opens <paramref name="path" />, or shows a note saying which file could not be
    /// opened and why, and returns that sentence.
    /// </summary>
    public static string? Open(string path)
    {
        var could = TryOpen(path);
        // The note is shown only on a failure. If showing it throws, that is logged and the
        // sentence is still returned.
        if (could != null)
            try { Ui.Notice("note", could, true, null); }
            catch (Exception ex) { Log.Write("open file: the note: " + ex.Message); }
        return could;
    }

    /// <summary>
    /// The short name Windows has for <paramref name="path" />, when the full path is
    /// 260 characters or longer; otherwise the full path, or the path itself when it
    /// cannot be made full. The shell calls give up on names that long. Only a file
    /// that exists has a short name.
    /// </summary>
    internal static string ShellPath(string path)
    {
        string full;
        try { full = Path.GetFullPath(path); } catch { return path; }
        // Paths under the limit, and any path starting with \\, are returned as they are, with no
        // short-name lookup.
        if (full.Length < MaxPath || full.StartsWith("\\\\")) return full;
        try
        {
            var buf = new System.Text.StringBuilder(1024);
            // The \\?\ prefix lets the call accept a path of 260 characters or more.
            uint n = GetShortPathNameW(@"\\?\" + full, buf, (uint)buf.Capacity);
            // Zero means the call failed. A result at or over the capacity is the size it needed,
            // not a name, so both are passed over.
            if (n > 0 && n < buf.Capacity)
            {
                // The name comes back in its <c>\\?\</c> form, which nothing
                // else takes, so it is taken off here.
                var s = buf.ToString();
                // Four characters are taken off, the length of \\?\.
                if (s.StartsWith(@"\\?\")) s = s[4..];
                // The short name is used only if it actually comes in under the limit and names a
                // file that exists; otherwise the full path is kept.
                if (s.Length < MaxPath && File.Exists(s)) return s;
            }
        }
        catch (Exception ex) { Log.Write("open file: short name: " + ex.Message); }
        return full;
    }

    /// <summary><c>GetShortPathNameW</c>, from kernel32 (<see href="https://learn.microsoft.com/en-us/windows/win32/api/fileapi/nf-fileapi-getshortpathnamew"/>).</summary>
    [DllImport("kernel32.dll", EntryPoint = "GetShortPathNameW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetShortPathNameW(string longPath, System.Text.StringBuilder shortPath, uint size);

    /// <summary>Shows the file selected in its folder, or, when the file is not there, its folder.</summary>
    public static void ShowInFolder(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                // The quotes keep a path with spaces as one argument to /select.
                Ui.ShellOpen("explorer.exe", "/select,\"" + path + "\"");
                Log.Write("show in folder: " + path + ": Explorer, the file selected");
            }
            else
            {
                // When the file is gone, its folder is opened instead.
                Ui.ShellOpen("explorer.exe", "\"" + Path.GetDirectoryName(path) + "\"");
                Log.Write("show in folder: " + path + ": not there, its folder in Explorer");
            }
        }
        catch (Exception ex) { Log.Write("show in folder: " + path + ": " + ex.Message); }
    }

    /// <summary>Shows a folder in Explorer, such as a frames folder.</summary>
    public static void ShowFolder(string dir)
    {
        try { Ui.ShellOpen("explorer.exe", "\"" + dir + "\""); }
        catch (Exception ex) { Log.Write("show folder: " + ex.Message); }
    }

    /// <summary>
    /// Shows that something finished, with a button for each file it made. Nothing is
    /// shown when there are no files.
    /// </summary>
    public static void Ready(Control? from, string what, IList<string>? files, string? note = null)
    {
        var made = InOrder(files ?? []);
        if (made.Count == 0) return;
        // The folder named is the one holding the first file in button order.
        Offer(() => new SoloReadyPopup(what, success: true, heading: ReadyWords(what),
                line: Where(Path.GetDirectoryName(made[0])!), note: note,
                files: [.. made.Select(f => (ShowWords(f), (Action?)null, (string?)ShowTip(f), (string?)f))], why: null));
    }

    /// <summary>An error popup: the <paramref name="line"/> is the one thing that went wrong, the <paramref name="why"/> the whole text behind the closed why (left out when it says no more than the line), a <paramref name="fix"/> button named <paramref name="fixText"/> when one can be tried, and a <b>Close</b>.</summary>
    public static void Failed(Control? from, string what, string line, string? why,
        string? fixText, Action? fix)
    {
        List<(string, Action?, string?, string?)> queue = [];
        // A fix button is added only when both its words and its action are given; otherwise Close
        // is the only button.
        if (fixText != null && fix != null) queue.Add((fixText, fix, null, null));
        Offer(() => new SoloReadyPopup(what, success: false, heading: NotMade(what),
            line: line, note: null, files: queue,
            why: (!string.IsNullOrWhiteSpace(why) && why.Trim() != (line ?? "").Trim()) ? why : null));
    }

    /// <summary>Shows now, or waits behind the one on screen; the next shows where that one stood.</summary>
    private static void Offer(Func<SoloReadyPopup> make)
    {
        // Current counts a disposed popup as none, so a popup that was let go does not hold up the
        // queue.
        if (Current != null) { waiting.Enqueue(make); Log.Write("ready popup: waits for the one open"); return; }
        Present(make());
    }

    private static readonly Queue<Func<SoloReadyPopup>> waiting = new();

    private static void Present(SoloReadyPopup p)
    {
        current = p;
        // Run once, whether the popup was closed or let go without ever showing,
        // so the next waiting one is shown where this one stood.
        p.gone = () =>
        {
            // The guard makes this run only once. A popup can be let go both by CloseNow and by
            // FormClosed, and a second run would dequeue and show a second waiting popup.
            if (p.goneDone) return;
            p.goneDone = true;
            // Record where this one stood before the next is made, so the next opens at the same
            // spot and not centred again.
            lastAt = p.Location;
            // Only clear the slot if it still holds this popup. The no-screen path may already
            // have cleared it, and a newer popup must not be dropped.
            if (ReferenceEquals(current, p)) current = null;
            if (waiting.Count > 0)
            {
                var next = waiting.Dequeue();
                // placeAt has to be set before Present, because Present calls Place straight away
                // and Place reads placeAt only on that first placing.
                try { var shown = next(); shown.placeAt = lastAt; Present(shown); }
                catch (Exception ex) { Log.Write("ready popup: " + ex.Message); }
            }
        };
        p.FormClosed += (_, _) => p.gone();
        p.Place();
        Log.Write("ready popup: \"" + p.Heading + "\" with " + string.Join(", ", p.ButtonWords));
        try
        {
            // A test hook takes the place of Show. The popup stays current until the test closes
            // it.
            if (Ui.TestModeless != null)
            {
                Ui.TestModeless(p);
                return;
            }
            // The throw sends the no-screen case into the same release path as the catch below.
            if (Ui.NoScreen) throw new ShownWithoutScreen("ready popup \"" + p.Heading + "\"");
            p.Show();
        }
        catch (ShownWithoutScreen ex)
        {
            // With no screen to show on, the popup is logged and let go; the files
            // it names are still kept.
            Log.Write("ready popup: " + ex.Message);
            // Clear the slot before disposing so the next Offer shows at once. A popup that was
            // never shown has no window, so FormClosed does not run here.
            current = null;
            p.Dispose();
        }
    }

    /// <summary>Closes the popup, for <b>Close</b> and the other buttons.</summary>
    internal void CloseNow()
    {
        // A popup that was never shown has no window to close, so it is let go here.
        if (IsHandleCreated && Visible) Close();
        else { gone?.Invoke(); Dispose(); }
    }

    private void ToggleWhy()
    {
        if (whyBox == null) return;
        whyOpen = !whyOpen;
        whyBox.Visible = whyOpen;
        whyLink!.Text = whyOpen ? "Why? ▾" : WhyWords;

        // Only the height is asked; the width stays Refit's.
        ClientSize = new Size(ClientSize.Width, ((TableLayoutPanel)Controls[0]).GetPreferredSize(Size.Empty).Height);
        Place(keepTop: true); // grows downwards from where it stands
    }

    /// <summary>Fits the card to at least the width its text wraps at, and to the height its contents ask for.</summary>
    private void Refit()
    {
        // Refit can be reached through OnLayout before the panel has been added, so an empty or
        // different first control is left alone.
        if (Controls.Count == 0 || Controls[0] is not TableLayoutPanel panel) return;
        var ask = panel.GetPreferredSize(Size.Empty);
        // The width is never narrower than the wrap width plus the panel's side padding. For
        // example, a wrap width of 460 with 16 on each side gives at least 492, even when the
        // contents ask for less.
        var want = new Size(Math.Max(ask.Width, wide + panel.Padding.Horizontal), ask.Height);
        if (ClientSize != want) ClientSize = want;
    }

    /// <summary>A different font wraps the column differently and puts the buttons where they were no longer.</summary>
    protected override void OnFontChanged(EventArgs e)
    {
        base.OnFontChanged(e);
        // The Font is set in the constructor before wide is given a value. The zero check skips
        // refitting until the controls exist.
        if (wide > 0) { PerformLayout(); Refit(); }
    }

    /// <summary>A child whose preferred size changed after we last fitted asks for a new size; answer it or the card and what it holds drift apart.</summary>
    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        // Setting ClientSize inside Refit raises layout again. The flag stops OnLayout from
        // calling Refit again while one is already running.
        if (wide > 0 && !refitting)
        {
            refitting = true;
            try { Refit(); } finally { refitting = false; }
        }
    }

    private void Place(bool keepTop = false)
    {
        // Centred on the main window, or where the last popup stood, and kept
        // inside the working area of that window's screen.
        var (shell, area) = MainPlace();

        // keepTop keeps the current corner, so a growing popup extends downwards instead of
        // recentring.
        int left = keepTop ? Left : shell.Left + (shell.Width - Width) / 2;
        int top = keepTop ? Top : shell.Top + (shell.Height - Height) / 2;
        if (!keepTop && placeAt is { } p) { left = p.X; top = p.Y; }
        // Clamped into the working area. Max runs after Min, so a popup wider than the area stays
        // at the left edge. For an area of 0 to 1920 and a width of 400, a left of 1700 becomes
        // 1520.
        left = Math.Max(area.Left, Math.Min(left, area.Right - Width));
        top = Math.Max(area.Top, Math.Min(top, area.Bottom - Height));
        Location = new Point(left, top);
    }

    /// <summary>The main window's bounds and its screen's working area; the primary screen's working area when no main window is open.</summary>
    internal static (Rectangle shell, Rectangle area) MainPlace()
    {
        if (TestPlace != null) return TestPlace();
        // The main window's own bounds, or its restored bounds when it is minimised
        // or maximised, and the working area of the screen those bounds are on.
        var main = Application.OpenForms.OfType<Form>().FirstOrDefault(f => f.GetType().Name == "ShellForm" && !f.IsDisposed)
                   ?? Application.OpenForms.OfType<Form>().FirstOrDefault(f => f is not SoloReadyPopup && !f.IsDisposed);
        var shell = main == null ? Screen.PrimaryScreen!.WorkingArea
            : (main.WindowState == FormWindowState.Normal ? main.Bounds : main.RestoreBounds);
        // The screen is the one whose area overlaps the bounds most.
        return (shell, Screen.FromRectangle(shell).WorkingArea);
    }
}
