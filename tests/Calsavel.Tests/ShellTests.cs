/*
 * These tests drive the shell in three ways. The console options run Calsavel.exe as a separate
 * process under mono and parse its JSON answer. The program's start calls the non-public
 * Program.Main in this process, up to the sign-up card. Every other test builds a ShellForm and
 * runs its body through OnScreen on the test thread's message loop. Dialogs, menus and modeless
 * windows never reach the screen: the static Ui.Test* hooks answer them as a user would, and
 * Dispose clears those hooks and the run queue so one test's answers cannot leak into the next.
 */
using System.Diagnostics;
using System.Drawing;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Calsavel.Shell;

namespace Calsavel.Tests;

/// <summary>
/// The shell: the console options run as the program runs them (Calsavel.exe as a process), the
/// window's start through Program.Main up to the sign-up gate, and behind the gate the main window
/// as Main builds it (new ShellForm, shown), driven through its buttons, menus, keys and the 3D
/// view's messages.
/// </summary>
public class ShellTests : IDisposable
{
    /// <summary>
    /// TestEnv.Init runs before each test. Tests below rely on it for the home folder
    /// (TestEnv.Home) and the log that LogLines reads back.
    /// </summary>
    public ShellTests() => TestEnv.Init();
    /// Windows handed to the test hooks instead of the screen: not among the open forms, so disposed here.
    readonly List<Form> kept = new();

    /// <summary>
    /// Clears every Ui hook that a test set. Otherwise a later test's dialog would be answered by a
    /// lambda that belongs to an earlier test. It also stops live and queued solver runs, then
    /// disposes whatever forms are still open.
    /// </summary>
    public void Dispose()
    {
        foreach (var f in kept) f.Dispose();
        Ui.TestModal = null; Ui.TestModeless = null; Ui.TestMsgBox = null; Ui.TestDialog = null; Ui.TestMenu = null;
        SoloRun.KillLive(); SoloRun.CancelWaiting();
        foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) f.Dispose();
    }

    // --- the console options: Calsavel.exe beside the tests, run by mono ---

    static (int code, string output, string error) Exe(string args, params (string, string)[] env)
    {
        // Runs the built program beside the test assembly under mono, with its output redirected.
        // UseShellExecute must be false, both for redirection and for EnvironmentVariables to
        // apply to the child.
        var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(AppContext.BaseDirectory, "Calsavel.exe") + "\" " + args)
        { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (var (k, v) in env) psi.EnvironmentVariables[k] = v;
        using var p = Process.Start(psi)!;
        // Standard error is drained asynchronously while standard output is read to its end.
        // Reading both synchronously could stall once the unread pipe's buffer fills and the child
        // blocks on writing.
        var err = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd();
        // Gives the child 60 s. A hung process is killed so the test fails with the argument list
        // instead of hanging.
        if (!p.WaitForExit(60000)) { p.Kill(); Assert.Fail("Calsavel.exe " + args + " did not end"); }
        return (p.ExitCode, output, err.Result);
    }

    /// <summary>
    /// --paths prints the home's folders as JSON and writes the same text to the --out file. The
    /// test compares the two byte for byte, then checks the three paths against TestEnv.Home.
    /// </summary>
    [Fact]
    public void PathsListsTheHomesFoldersAsJsonAndWritesTheSameToOut()
    {
        var file = Path.Combine(TestEnv.Home, "paths.json");
        var (code, output, _) = Exe("--paths --out \"" + file + "\"");
        Assert.Equal(0, code);
        Assert.Equal(File.ReadAllText(file), output);
        var j = JsonNode.Parse(output)!;
        Assert.Equal(TestEnv.Home, (string?)j["solo_home"]);
        Assert.Equal(Path.Combine(TestEnv.Home, "jobs"), (string?)j["job_queue"]);
        Assert.Equal(Path.Combine(TestEnv.Home, "logs", "calsavel.log"), (string?)j["log_file"]);
    }

    /// <summary>
    /// With no network the update check still finishes: exit code 1, ok false, finished true, no
    /// "available" key, and a non-empty error text.
    /// </summary>
    [Fact]
    public void UpdateCheckOfflineAnswersNotOkWithExitOne()
    {
        var (code, output, _) = Exe("--update-check");
        Assert.Equal(1, code);
        var j = JsonNode.Parse(output)!;
        Assert.False((bool)j["ok"]!);
        Assert.True((bool)j["finished"]!, output);
        Assert.Null(j["available"]);
        Assert.False(string.IsNullOrEmpty((string?)j["error"]), output);   // offline it says why
    }

    /// <summary>
    /// On a machine that has never signed up, every licence verb answers offline. "state" exits 0
    /// with no licence on the free plan, sign-up needed and AI off. The two trial verbs exit 1 with
    /// error "offline" and leave the state at None. "before-run" exits 0 but refuses with a reason
    /// that mentions Welcome.
    /// </summary>
    [Fact]
    public void LicenceVerbsGiveTheOfflineAnswersOfAMachineWithoutSignUp()
    {
        var (code, output, _) = Exe("--licence state");
        Assert.Equal(0, code);
        var j = JsonNode.Parse(output)!;
        Assert.Equal(("None", "Free", true, false), ((string?)j["state"], (string?)j["plan"], (bool)j["signup_needed"]!, (bool)j["ai_allowed"]!));
        foreach (var verb in new[] { "trial-start me@example.com", "trial-verify me@example.com 123456" })
        {
            (code, output, _) = Exe("--licence " + verb);
            j = JsonNode.Parse(output)!;
            Assert.True(code == 1 && (string?)j["error"] == "offline", verb + ": " + output);
            Assert.Equal("None", (string?)j["state"]);
        }
        (code, output, _) = Exe("--licence before-run");
        j = JsonNode.Parse(output)!;
        Assert.Equal(0, code);
        Assert.False((bool)j["allowed"]!, output);
        Assert.Contains("Welcome", (string?)j["why"]);
    }

    // --- the window's start ---

    static string[] LogLines() => File.ReadAllLines(Log.FilePath);

    /// <summary>
    /// Program.Main is static and not public, so it is found by reflection and invoked with the
    /// argument array wrapped as its single parameter. Its int return is the process exit code.
    /// </summary>
    static int Main(params string[] args) =>
        (int)typeof(ShellForm).Assembly.GetType("Calsavel.Program")!.GetMethod("Main", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!
            .Invoke(null, new object[] { args })!;

    /// <summary>
    /// This test covers the start in three steps. Without a screen, the flag variable makes the
    /// child exit 2 and name the flag on standard error. In this process the sign-up card is
    /// declined through TestModal: Main returns 0 with no ShellForm and logs the ending. Because
    /// this start still holds the home, a second process on it exits 0 at once and logs that it is
    /// a second start.
    /// </summary>
    [Fact]
    public void StartRefusesWithoutAScreenThenShowsTheSignUpCardWhoseDeclineEndsTheProgramHoldingTheHome()
    {
        var (code, _, error) = Exe("", ("CALSAVEL_SOLO_NOSCREEN", "1"));
        Assert.Equal(2, code);
        Assert.Contains("CALSAVEL_SOLO_NOSCREEN=1", error);

        var shown = new List<string>();
        // Every modal goes through this hook and gets Cancel, which declines the sign-up card. The
        // title and all control texts are recorded so the assertions can check which card came up.
        Ui.TestModal = f => { shown.Add(f.Text + ": " + Texts(f)); return DialogResult.Cancel; };
        // This must hold before Main runs, because without it Main would open the main window
        // instead of the sign-up card.
        Assert.True(SoloSignUp.Needed);                         // else Main would go on to the main window
        try
        {
            Assert.Equal(0, Main());
            Assert.Contains("Welcome to Calsavel CFD", Assert.Single(shown));
            Assert.Contains(SoloSignUp.GateLine, shown[0]);
            Assert.Empty(Application.OpenForms.Cast<Form>().OfType<ShellForm>());
            Assert.Contains(LogLines(), l => l.EndsWith("the program ends: no sign-up"));
            // the home stays held by this start: a second one on it ends at once
            (code, _, _) = Exe("");
            Assert.Equal(0, code);
            Assert.Contains(LogLines(), l => l.Contains("a second start on this home"));
            // SoloSingle.First answers false while another start holds this home. A different
            // folder answers true below, so the hold is per home and not global.
            Assert.False(SoloSingle.First(TestEnv.Home));
        }
        finally { SoloSingle.ReleaseForTest(); }
        Assert.True(SoloSingle.First(Path.Combine(TestEnv.Home, "other")));
        SoloSingle.ReleaseForTest();
    }

    // --- behind the gate: the main window ---

    static string Texts(Control c) => string.Join(" ", All(c).Select(x => x.Text));
    /// <summary>
    /// Yields the control first and then each child subtree depth-first, so a form's own Text comes
    /// first in Texts and Button lookups see every nested control.
    /// </summary>
    static IEnumerable<Control> All(Control c) => new[] { c }.Concat(c.Controls.Cast<Control>().SelectMany(All));
    /// <summary>
    /// OnClick is protected, so reflection raises Click without any mouse input. For a Button this
    /// also carries the button's DialogResult to its form, which Press relies on.
    /// </summary>
    static void Click(Control b) => typeof(Control).GetMethod("OnClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(b, new object[] { EventArgs.Empty });

    /// Runs a test's body on this thread with the window's message loop turning, as Application.Run would.
    static void OnScreen(Func<ShellForm, Task> body)
    {
        // The WindowsFormsSynchronizationContext makes each await in a test body resume on this
        // thread. Those continuations then run only while Until pumps messages, the way
        // Application.Run would.
        var old = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        // Hold keeps runs queued by other tests from starting while this window is up. It is
        // released in the finally block.
        SoloRun.KillLive(); SoloRun.CancelWaiting(); SoloRun.Hold = true;     // other tests' jobs stay out of this window
        var devEngine = Environment.GetEnvironmentVariable("CALSAVEL_SOLO_DEV_ENGINE");
        // The dev-engine variable is cleared for the window's lifetime and put back afterwards.
        // The window therefore sees no engine unless a test sets one up.
        Environment.SetEnvironmentVariable("CALSAVEL_SOLO_DEV_ENGINE", null);
        var shell = new ShellForm { Size = new Size(1300, 820) };
        // Each window gets its own copies folder named with six random hex characters. An example
        // opened here is always copied fresh, and never found as a copy left by another test.
        SoloExamples.TestCopies = Path.Combine(TestEnv.Home, "Examples-" + Guid.NewGuid().ToString("N").Substring(0, 6));
        try
        {
            shell.Show();
            Application.DoEvents();
            var t = body(shell);
            // Pumps the loop for up to 120 s until the body's task ends. GetResult then rethrows a
            // failed assertion or exception from inside the body as the test's own failure.
            Until(() => t.IsCompleted, 120);
            Assert.True(t.IsCompleted, "the window's work did not end");
            t.GetAwaiter().GetResult();
        }
        finally
        {
            // A part left open is closed before the window is disposed. All the static settings
            // changed above are then restored, in the finally block so that a failing body
            // restores them too.
            if (shell.Part != null) shell.ClosePart(true);
            shell.Dispose();
            SoloExamples.TestCopies = null;
            Ui.Owner = null;
            SoloRun.Hold = false;
            Environment.SetEnvironmentVariable("CALSAVEL_SOLO_DEV_ENGINE", devEngine);
            SynchronizationContext.SetSynchronizationContext(old);
        }
    }

    /// <summary>
    /// Synchronous wait that keeps the message loop turning with DoEvents every 10 ms. It stops at
    /// the deadline without failing, and the caller checks the condition itself.
    /// </summary>
    static void Until(Func<bool> done, int seconds = 60)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done() && DateTime.UtcNow < end) { Application.DoEvents(); Thread.Sleep(10); }
    }

    /// <summary>
    /// Asynchronous counterpart used inside test bodies. Task.Delay gives control back so the
    /// pumping loop in OnScreen can run the window's work. It fails with the number of seconds
    /// waited if the condition is still false at the deadline.
    /// </summary>
    static async Task Wait(Func<bool> done, int seconds = 60)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done() && DateTime.UtcNow < end) await Task.Delay(20);
        Assert.True(done(), "waited " + seconds + " s");
    }

    /// <summary>
    /// Raises LinkClicked for the label's first link through the protected OnLinkClicked, as a
    /// click on it would.
    /// </summary>
    static void Link(LinkLabel l) => typeof(LinkLabel).GetMethod("OnLinkClicked", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
        .Invoke(l, new object[] { new LinkLabelLinkClickedEventArgs(l.Links[0]) });
    /// <summary>
    /// Clicks the first button with that exact text and returns the form's DialogResult afterwards,
    /// which the click sets when the button carries one.
    /// </summary>
    static DialogResult Press(Form f, string button) { Click(All(f).OfType<Button>().First(b => b.Text == button)); return f.DialogResult; }
    /// <summary>
    /// The viewer and tree are private fields of ShellForm, read by name through reflection.
    /// Renaming either field breaks these helpers at run time, not at compile time.
    /// </summary>
    static ViewerHost View(ShellForm shell) => (ViewerHost)typeof(ShellForm).GetField("viewer", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(shell)!;
    static TreeView Tree(ShellForm shell) => (TreeView)typeof(ShellForm).GetField("tree", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(shell)!;

    /// Opens the shipped example (examples/ beside the program) from the part menu, as a user picks it.
    static async Task Example(ShellForm shell)
    {
        // The menu hook picks the item by its exact text instead of showing the menu. It is reset
        // straight after, so later menus in the same test are not answered by it.
        Ui.TestMenu = m => m.Items.Cast<ToolStripItem>().First(i => i.Text == "Example: Air duct");
        shell.ShowPartMenuForTest();
        Ui.TestMenu = null;
        // Opening is asynchronous. The status text starting with "Example" tells an example's
        // opening apart from any other part already open.
        await Wait(() => shell.Part != null && shell.StatusText.StartsWith("Example"));
    }

    /// <summary>
    /// The compound holds a closed box and three faces of a second box. The second body is
    /// therefore listed but flagged as not a closed solid. The rows come out in order: the part,
    /// its two bodies, then the "new" study row.
    /// </summary>
    [Fact]
    public void OpenStepShowsBodiesAndProblemsAndAnExampleFromThePartMenuOpensSetUp() => OnScreen(async shell =>
    {
        var step = TestEnv.Step("plate", "Part.makeCompound([Part.makeBox(100,50,20), Part.makeShell(Part.makeBox(10,10,10,Vector(200,0,0)).Faces[:3])])");
        Ui.TestDialog = d => { ((OpenFileDialog)d).FileName = step; return DialogResult.OK; };
        Click(shell.Card.Open);
        await Wait(() => shell.Part != null);
        Assert.Equal("plate · Calsavel CFD", shell.Text);
        Assert.StartsWith("plate: 2 bodies", shell.StatusText);
        var rows = shell.Rows.SelectMany(r => r.Flatten()).ToList();
        Assert.Equal(new[] { "part", "body:b1", "body:b2", "new" }, rows.Select(r => r.Key));
        Assert.Contains("not a closed solid", rows[2].Label);
        Assert.Null(shell.OpenedNote);                          // a new project: nothing came back

        var bad = Path.Combine(Path.GetDirectoryName(step)!, "bad.step");
        // The file starts with a valid STEP header line followed by text that is not STEP. Opening
        // it leaves no part, shows the start card with a "could not open" title, and names the
        // file in LastProblem.
        File.WriteAllText(bad, "ISO-10303-21;\nnot a step file\n");
        await shell.OpenPartAsync(bad);                         // as a file named on the command line
        Assert.Null(shell.Part);
        Assert.Equal(("We could not open bad.step", true), (shell.StartCardState.title, shell.StartCardState.shown));
        Assert.Contains("bad.step", shell.LastProblem);

        await Example(shell);
        Assert.StartsWith(SoloExamples.CopiesDir, shell.Part!.Path);
        Assert.StartsWith("Example Air duct: your own copy, set up.", shell.StatusText);
        rows = shell.Rows.SelectMany(r => r.Flatten()).ToList();
        Assert.Contains(rows, r => r.Label == "Air through a duct");
        Assert.Contains(rows, r => r.Label.StartsWith("face 1 (flat) · Inlet · 2 m/s"));
        Assert.Contains(rows, r => r.Label.StartsWith("face 2 (flat) · Outlet · 0 Pa"));
        // After the example opens set up, the first four steps are done and the last two are still
        // to do.
        Assert.Equal(new[] { "done", "done", "done", "done", "todo", "todo" }, shell.Steps.Select(x => x.State));
    });

    /// <summary>
    /// The first card click copies the example into the copies folder. The study is then renamed to
    /// "Mine" and the part closed. The second click reopens that same copy, so only "Mine" is
    /// listed, and the status says the copy is as it was left.
    /// </summary>
    [Fact]
    public void AnExampleIsCopiedOnceAndKeptAsLeftAndADamagedOrMissingOneSaysSo() => OnScreen(async shell =>
    {
        LinkLabel CardLink() => All(shell.Card).OfType<LinkLabel>().Single(l => l.Text == "Air duct");
        Link(CardLink());
        await Wait(() => shell.Part != null && shell.StatusText.StartsWith("Example"));
        var doc = shell.Part!.Doc;
        Studies.Rename(doc, Studies.ActiveId(doc)!, "Mine");
        Assert.True(shell.ClosePart());
        Link(CardLink());
        await Wait(() => shell.Part != null && shell.StatusText.StartsWith("Example"));
        Assert.StartsWith("Example Air duct: your copy, as you left it.", shell.StatusText);
        Assert.Equal(new[] { "Mine" }, Studies.All(shell.Part!.Doc).Select(s => s.Name));
        Assert.True(shell.ClosePart());

        // the program folder's example: damaged, then gone
        var installed = Path.Combine(TestEnv.Home, "installed-" + Guid.NewGuid().ToString("N").Substring(0, 6));
        // Copies the installed examples file by file into a private folder. Damaging or deleting
        // files there leaves the real program folder untouched.
        foreach (var f in Directory.GetFiles(SoloExamples.InstalledDir, "*", SearchOption.AllDirectories))
        {
            var to = Path.Combine(installed, f.Substring(SoloExamples.InstalledDir.Length).TrimStart('/'));
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.Copy(f, to);
        }
        SoloExamples.TestInstalled = installed;
        // A new copies folder holds no earlier copy, so the next open must read the installed
        // example itself. That makes the damage and the missing file show.
        SoloExamples.TestCopies += "-2";
        try
        {
            // Appending text changes the file's content. The example is then reported damaged and
            // no part opens.
            File.AppendAllText(Path.Combine(installed, "duct", "duct.step"), "/* changed */");
            await shell.OpenExampleAsync("duct");
            Assert.Null(shell.Part);
            Assert.Equal("The example Air duct is damaged in the program folder. Run the set-up again to repair it.", shell.StatusText);
            File.Delete(Path.Combine(installed, "duct", "duct.step"));
            // With its STEP file gone, the example drops out of List altogether, and opening it by
            // name says it is missing.
            Assert.Empty(SoloExamples.List());
            await shell.OpenExampleAsync("duct");
            Assert.StartsWith("The example Air duct is missing from the program folder", shell.StatusText);
        }
        finally { SoloExamples.TestInstalled = null; }
    });

    /// <summary>
    /// Closing by Ctrl+W saves the project file beside the part and shows the start card again.
    /// With nothing open, the part menu greys out "Close part". Reopening the same path brings the
    /// study and the inlet back, and a left mouse-up at the centre of the tree's close cross closes
    /// the part again.
    /// </summary>
    [Fact]
    public void CtrlWAndTheRowsCrossCloseThePartSavingItsProject() => OnScreen(async shell =>
    {
        await Example(shell);
        var path = shell.Part!.Path;
        shell.KeyForTest(System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.W);
        Assert.Null(shell.Part);
        Assert.StartsWith("No part open · duct is closed.", shell.StatusText);
        Assert.True(shell.StartCardState.shown);
        Assert.True(File.Exists(Path.Combine(ProjectFile.BesideFolder(path), ProjectFile.FileName)));
        // A menu hook that returns null picks nothing. The menu's items are still recorded in
        // LastMenu.
        Ui.TestMenu = m => null;
        shell.ShowPartMenuForTest();
        Assert.Contains("Close part (greyed)", shell.LastMenu);

        await shell.OpenPartAsync(path);
        Assert.StartsWith("Opened with Air through a duct from", shell.OpenedNote);
        Assert.Contains(shell.Rows.SelectMany(r => r.Flatten()), r => r.Label.StartsWith("face 1 (flat) · Inlet · 2 m/s"));
        var tree = Tree(shell);
        var x = shell.CloseCross();
        // The click is raised as a mouse-up at the centre of the rectangle that CloseCross
        // reports, the way the tree sees a real click.
        typeof(Control).GetMethod("OnMouseUp", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .Invoke(tree, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x.X + x.Width / 2, x.Y + x.Height / 2, 0) });
        await Wait(() => shell.Part == null, 5);
        Assert.StartsWith("No part open · duct is closed.", shell.StatusText);
    });

    /// <summary>
    /// A new part's up axis is +Z and marked assumed. Committing the assumed item turns it into a
    /// choice, and the "(assumed)" item then leaves the list. Picking −Y is shown to the user with
    /// a typographic minus but stored and sent to the viewer as "-Y". After the part is closed and
    /// reopened, −Y is still the chosen up axis.
    /// </summary>
    [Fact]
    public void UpIsAssumedUntilChosenAndTheChoiceIsKeptInTheProject() => OnScreen(async shell =>
    {
        var step = TestEnv.Step("block", "Part.makeBox(30,20,10)");
        await shell.OpenPartAsync(step);
        Assert.Equal(("+Z", "assumed"), shell.UpShown);
        var box = All(shell).OfType<ComboBox>().Single(c => c.AccessibleName == "Up direction");
        void Choose(string item)
        {
            box.SelectedIndex = box.Items.IndexOf(item);
            // Setting SelectedIndex alone does not raise SelectionChangeCommitted, which is what
            // the window acts on, so that event is raised through reflection.
            typeof(ComboBox).GetMethod("OnSelectionChangeCommitted", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(box, new object[] { EventArgs.Empty });
        }
        Choose("+Z (assumed)");                                  // the assumed axis, confirmed
        Assert.Equal(("+Z", "chosen"), shell.UpShown);
        Assert.DoesNotContain("+Z (assumed)", shell.UpPicker.Item1);
        Choose("−Y");
        Assert.Equal(("-Y", "chosen"), shell.UpShown);
        Assert.Equal("Up is −Y", shell.StatusText);
        Assert.Contains(View(shell).Queued, m => (string?)m["type"] == "setUp" && (string?)m["axis"] == "-Y");
        Assert.True(shell.ClosePart());
        await shell.OpenPartAsync(step);
        Assert.Equal(("-Y", "chosen"), shell.UpShown);
    });

    [Fact]
    public void StudiesAreMadeMadeActiveCopiedRenamedDeletedAndVariedFromTheTree() => OnScreen(async shell =>
    {
        await Example(shell);
        var doc = shell.Part!.Doc;
        // One hook answers every modal window. Notices with a Later button get Later. The New
        // study form is filled in as an inside flow of air through a modelled body. A delete
        // confirmation gets Yes, and anything else gets Cancel.
        Ui.TestModal = f =>
        {
            if (All(f).Any(c => c is Button { Text: "Later" })) return Press(f, "Later");
            if (f.Text.EndsWith("New study"))
            {
                All(f).OfType<TextBox>().First().Text = "Slower air";
                All(f).OfType<RadioButton>().First(r => r.Text.StartsWith("Flow inside a part")).Checked = true;
                All(f).OfType<RadioButton>().First(r => r.Text.StartsWith("I've modelled the fluid myself")).Checked = true;
                var pick = All(f).OfType<ComboBox>().First(c => c.Items.Contains("Choose the fluid body from this list"));
                pick.SelectedIndex = pick.Items.IndexOf("Air");
                return Press(f, "Create study");
            }
            return f.Text.Contains("Delete study") ? DialogResult.Yes : DialogResult.Cancel;
        };
        string[] Names() => Studies.All(doc).Select(s => s.Name).ToArray();
        // A left click on the "new" row opens New study. The study it makes becomes the active
        // one.
        shell.ClickRowForTest("new", MouseButtons.Left);
        await Wait(() => Names().Length == 2, 10);
        Assert.Equal(new[] { "Air through a duct", "Slower air" }, Names());
        Assert.Equal("Slower air", Studies.Active(doc)?.Name);

        void Menu(string row, string item)
        {
            // Sets the hook that picks the item, right-clicks the row to open its context menu,
            // then clears the hook.
            Ui.TestMenu = m => m.Items.Cast<ToolStripItem>().First(i => i.Text == item);
            shell.ClickRowForTest(row, MouseButtons.Right);
            Ui.TestMenu = null;
        }
        var first = Studies.All(doc).First().Id;
        Menu("study:" + first, "Make active");
        Assert.Equal(first, Studies.ActiveId(doc));
        // Copying a study makes the copy the active study, so ActiveId then gives the copy's id.
        Menu("study:" + first, "Copy study");
        Assert.Equal(3, Names().Length);
        var copy = Studies.ActiveId(doc)!;
        Assert.Contains("(copy)", Studies.Active(doc)!.Name);
        // TestAnswer is the text typed into the rename prompt that F2 opens.
        Ui.TestAnswer = "Faster air";
        Assert.True(shell.KeyOnRowForTest("study:" + copy, System.Windows.Forms.Keys.F2));
        Assert.Contains("Faster air", Names());
        Assert.True(shell.KeyOnRowForTest("study:" + copy, System.Windows.Forms.Keys.Delete));
        Assert.Equal(new[] { "Air through a duct", "Slower air" }, Names());

        // a variant: another STEP file of the part, opened as its own project with this study
        var longer = TestEnv.Step("duct-long", "Part.makeBox(150,20,20)");
        Ui.TestDialog = d => { ((OpenFileDialog)d).FileName = longer; return DialogResult.OK; };
        Ui.TestScript = new Queue<string>(new[] { "Open the variant" });
        Menu("study:" + first, "Use another STEP file as a variant…");
        await Wait(() => shell.Part?.Path == longer, 60);
        Ui.TestScript = null;
        Assert.NotNull(shell.LastVariant);
        Assert.Contains("Air through a duct", Studies.All(shell.Part!.Doc).Select(s => s.Name));
    });

    [Fact]
    public void ExploreLinksOpenTheExampleAndAskTheTutor() => OnScreen(async shell =>
    {
        var shown = new List<Form>();
        // Modeless windows are recorded instead of shown. They are also kept so Dispose can free
        // them, since they are not in the open-forms list.
        Ui.TestModeless = f => { shown.Add(f); kept.Add(f); };
        Click(All(shell).OfType<RibbonButton>().First(b => b.AccessibleName == "Explore Calsavel"));
        var explore = Assert.Single(shown, f => f.Text.Contains("Explore"));
        var links = All(explore).OfType<LinkLabel>().ToList();
        Link(links.First(l => l.Text.StartsWith("Air duct")));
        await Wait(() => shell.Part != null && shell.StatusText.StartsWith("Example Air duct"));
        var ask = links.First(l => l.Text.StartsWith("Ask the Tutor: "));
        Link(ask);
        var tutor = Assert.Single(shown, f => f is TutorWindow);
        // The Tutor window opens holding the question that followed the "Ask the Tutor: " prefix
        // of the link's text.
        Assert.Contains(ask.Text.Substring("Ask the Tutor: ".Length), Texts(tutor));
    });

    /// <summary>
    /// Points the home variable at a folder that does not exist yet, then opens Explore without an
    /// owner. Explore must create the home and write its page there with a link to the duct
    /// example. The finally block puts the home back to TestEnv.Home.
    /// </summary>
    [Fact]
    public void ExploreWritesItsPageIntoANewHome()
    {
        var home = Path.Combine(TestEnv.Home, "new-home");                  // a new user's, not made yet
        Ui.TestModeless = kept.Add;
        Environment.SetEnvironmentVariable(SoloPaths.EnvVar, home);
        try { SoloWindows.OpenExplore(null); }
        finally { Environment.SetEnvironmentVariable(SoloPaths.EnvVar, TestEnv.Home); }
        Assert.Contains("href='calsavel://example/duct'", File.ReadAllText(Path.Combine(home, "explore.html")));
    }

    [Fact]
    public void SettingsKeepUnitsCoresAndFoldersAndOpenTheLicenceWindow() => OnScreen(async shell =>
    {
        var file = Path.Combine(TestEnv.Home, "settings.json");
        var before = File.Exists(file) ? File.ReadAllText(file) : null;
        var folder = Directory.CreateDirectory(Path.Combine(TestEnv.Home, "my-results")).FullName;
        var shown = new List<string>();
        try
        {
            // The first modal is Settings. Pressing the free plan's key button there opens the
            // licence window as a second modal, recorded and cancelled, before the Settings fields
            // are filled in.
            Ui.TestModal = f =>
            {
                shown.Add(f.Text + ": " + Texts(f));
                if (!f.Text.EndsWith("Settings")) return DialogResult.Cancel;
                Press(f, SoloFree.EnterKey);                    // the free plan's way to the licence window
                var units = All(f).OfType<ComboBox>().First(c => c.Items.Contains("Always Metric (SI)"));
                units.SelectedIndex = units.Items.IndexOf("Always Metric (SI)");
                All(f).OfType<NumericUpDown>().Single().Value = 1;
                // Several sections offer an "another folder:" choice. The one for run results is
                // the one whose grandparent holds the text "Run results", and its path box sits
                // beside it in the same parent.
                var other = All(f).OfType<RadioButton>().Single(r => r.Text == "another folder:" && Texts(r.Parent.Parent).Contains("Run results"));
                other.Checked = true;
                other.Parent.Controls.OfType<TextBox>().Single().Text = folder;
                All(f).OfType<CheckBox>().Single(c => c.Text == "Save the part before a mesh or a run without asking").Checked = true;
                Assert.Contains("Support bundle…", Texts(f));
                return Press(f, "OK");
            };
            Click(All(shell).OfType<RibbonButton>().First(b => b.Text == "Settings"));
            // Yields once so that Settings, whose modal returns through the hook, has finished
            // writing settings.json before it is read back.
            await Task.Yield();
            Assert.Equal(2, shown.Count);
            Assert.Contains("Units:", shown[0]);
            Assert.Contains("Licence", shown[1]);
            var s = UserSettings.Load();
            Assert.Equal(("si", 1, folder, true), (s.Units, s.Cores, s.ResultsFolder, s.AlwaysSaveFirst));
        }
        finally { if (before != null) File.WriteAllText(file, before); else File.Delete(file); }
    });

    /// <summary>
    /// The same Settings dialog runs twice, first on the free plan and then on a paid one. A fresh
    /// update.json offers a newer version, and a stub uninstall script exists. The engine
    /// installer's process start is captured instead of run.
    /// </summary>
    [Fact]
    public void SettingsSaveNoAiAnswerOnTheFreePlanOfferEngineAndUpdateAndAskBeforeUninstalling() => OnScreen(shell =>
    {
        var files = new[] { "settings.json", "update.json", Path.Combine("installer", "uninstall.ps1") }.Select(f => Path.Combine(TestEnv.Home, f)).ToArray();
        var before = files.Select(f => File.Exists(f) ? File.ReadAllText(f) : null).ToArray();
        // The check time is now, so the recorded update counts as current. The Settings dialog
        // then shows it as ready to install.
        File.WriteAllText(files[1], "{\"version\":\"9.9.9\",\"url\":\"https://downloads.calsavel.example/c.zip\",\"checked_utc\":\"" + DateTime.UtcNow.ToString("u") + "\"}");
        Directory.CreateDirectory(Path.GetDirectoryName(files[2])!);
        File.WriteAllText(files[2], "exit 0");
        var seen = new List<string>();
        var devEngine = Environment.GetEnvironmentVariable("CALSAVEL_SOLO_DEV_ENGINE");
        Environment.SetEnvironmentVariable("CALSAVEL_SOLO_DEV_ENGINE", null);    // no engine on this PC
        // Records the program to start and the file name inside the first quoted argument, instead
        // of starting a process.
        SoloEngine.TestStart = psi => seen.Add(psi.FileName + " " + Path.GetFileName(psi.Arguments.Split('"')[1]));   // the installer's window, not opened
        try
        {
            foreach (var free in new[] { true, false })
            {
                SoloPlan.TestFree = free;
                Ui.TestModal = f =>
                {
                    if (!f.Text.EndsWith("Settings"))
                    {
                        // Every other modal gets No and is noted: the uninstall question, or the
                        // notice shown when no engine installer is found.
                        seen.Add(f.Text.Contains("Uninstall") ? "asked before uninstalling" : Texts(f).Contains("install_engine.ps1") ? "no engine installer here" : f.Text);
                        return DialogResult.No;
                    }
                    if (free) Press(f, "Install the simulation engine…");
                    var tutor = All(f).OfType<CheckBox>().Single(c => c.Text == "CFD Tutor answers your questions");
                    seen.Add($"tutor {tutor.Enabled} {tutor.Checked}");
                    // Unticking the Tutor box counts only where it is enabled. The expected list
                    // shows the free plan's box disabled and unticked with the setting left at
                    // yes, and the paid plan's box enabled and ticked, saved as no once unticked.
                    tutor.Checked = false;
                    Assert.Contains("Calsavel CFD 9.9.9 is ready › Install", Texts(f));
                    Link(All(f).OfType<LinkLabel>().Single(l => l.Text == "Uninstall Calsavel CFD…"));
                    return Press(f, "OK");
                };
                SettingsDialog.Show();
                seen.Add("ai help " + (UserSettings.Load().AiHelp ?? "unset"));
            }
            Assert.Equal(new[] { "powershell.exe install_engine.ps1", "tutor False False", "asked before uninstalling", "ai help yes",
                                 "tutor True True", "asked before uninstalling", "ai help no" }, seen);
        }
        finally
        {
            SoloPlan.TestFree = null; SoloEngine.TestStart = null;
            Environment.SetEnvironmentVariable("CALSAVEL_SOLO_DEV_ENGINE", devEngine);
            for (int i = 0; i < files.Length; i++) if (before[i] != null) File.WriteAllText(files[i], before[i]); else File.Delete(files[i]);
        }
        // The body awaits nothing, so it hands back an already completed task for OnScreen to wait
        // on.
        return Task.CompletedTask;
    });

    /// <summary>
    /// Messages are passed to ViewerHost.HandleMessage as JSON strings, as the 3D view sends them.
    /// A selection selects the face in the part, the status bar and the tree. A right-button pick
    /// (button 2) opens the face's menu offering Outlet. An "open" message brings up Boundaries for
    /// the active study.
    /// </summary>
    [Fact]
    public void TheViewsSelectionFaceMenuAndDoubleClickReachTheTreeAndBoundaries() => OnScreen(async shell =>
    {
        await Example(shell);
        var part = shell.Part!;
        var view = View(shell);
        var faces = part.Faces(part.Bodies.Single().Id);
        // The inlet is taken as the face whose centroid lies at x below 1 mm, the duct's end at
        // the low x side.
        var inlet = faces.Single(f => f.CentroidMm![0] < 1).Id!;
        view.HandleMessage("{\"type\":\"selectionChanged\",\"faces\":[\"" + inlet + "\"]}");
        Assert.Equal(new[] { inlet }, part.Selection);
        Assert.StartsWith("1 face selected: a flat face", shell.StatusText);
        Assert.StartsWith("face 1 (flat) · Inlet", ((Calsavel.Shell.TreeRow)Tree(shell).SelectedNode.Tag).Label);
        Ui.TestMenu = m => null;
        var before = shell.LastMenu;
        view.HandleMessage("{\"type\":\"pick\",\"button\":2,\"face\":\"" + inlet + "\"}");
        await Wait(() => shell.LastMenu != before, 5);
        Assert.Contains(shell.LastMenu, i => i.Contains("Outlet"));
        var shown = new List<string>();
        Ui.TestModal = f => { shown.Add(f.Text + "\n" + Texts(f)); return DialogResult.Cancel; };
        Ui.TestModeless = f => { kept.Add(f); shown.Add(f.Text + "\n" + Texts(f)); };
        view.HandleMessage("{\"type\":\"open\",\"face\":\"" + inlet + "\"}");
        await Wait(() => shown.Count > 0, 5);
        Assert.Equal("Calsavel CFD: Boundaries · Air through a duct", shown.Single().Split('\n')[0]);
        Assert.Contains("Inlet", shown[0]);
    });
}
