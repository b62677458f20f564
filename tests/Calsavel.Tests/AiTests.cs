/*
 * Covers four areas: the self-test, both from the command line and in-process; the free plan's
 * refusals of AI study and AI review; AI study's Go path on a plan with the AI; and the CFD Tutor
 * with its finder, plus the rules behind AI plans, review text and consent. Each instance saves
 * the settings file in its constructor and puts it back or deletes it in Dispose, which also
 * clears the Ui test hooks and disposes the open forms. OnScreen runs an async body against a
 * shown ShellForm on a WindowsForms synchronization context. It records the windows the body opens
 * in a list and pumps messages until the body's task ends. Tests that need the AI set
 * SoloPlan.TestFree to false and reset it to null in a finally block.
 */
using System.Diagnostics;
using System.Drawing;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Calsavel.Shell;

namespace Calsavel.Tests;

/// <summary>
/// The self-test (refused before sign-up; behind the gate SelfTest.Run as Main calls it), AI study
/// and AI review on the free plan, the CFD Tutor and its finder, and the rules they rest on: the
/// plan checks of AI study, the review's findings, the AI consent.
/// </summary>
public class AiTests : IDisposable
{
    readonly string? settings;                  // the settings file as the test found it, put back after
    public AiTests()
    {
        TestEnv.Init();
        // Read before any test writes UserSettings, so Dispose can restore it; null marks that no
        // file existed, and Dispose then deletes whatever the test saved.
        settings = File.Exists(SoloPaths.Settings) ? File.ReadAllText(SoloPaths.Settings) : null;
    }

    public void Dispose()
    {
        // The hooks are static, so one left set would route the next test's dialogs or scripted
        // answers through this test's list or queue.
        Ui.TestModal = null; Ui.TestModeless = null; Ui.TestScript = null;
        // ToList copies the collection first, because disposing a form takes it out of
        // Application.OpenForms while the loop would still be enumerating it.
        foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) f.Dispose();
        if (settings != null) File.WriteAllText(SoloPaths.Settings, settings);
        else File.Delete(SoloPaths.Settings);
    }

    /// <summary>
    /// Depth-first, each control before its children, so a search from the shell reaches ribbon
    /// buttons and boxes nested at any depth.
    /// </summary>
    static IEnumerable<Control> All(Control c) => new[] { c }.Concat(c.Controls.Cast<Control>().SelectMany(All));
    /// <summary>
    /// OnClick is protected on Control, so it is called by reflection; this raises Click on any
    /// control type, RibbonButton included, with no mouse input.
    /// </summary>
    static void Click(Control b) => typeof(Control).GetMethod("OnClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(b, new object[] { EventArgs.Empty });
    /// <summary>
    /// Only the direct children's texts, in their order in Controls.
    /// </summary>
    static string[] Labels(Control c) => c.Controls.Cast<Control>().Select(x => x.Text).ToArray();
    /// <summary>
    /// New subfolders here hold AI requests (request.json); the tests compare the folder list
    /// before and after to prove whether anything was sent.
    /// </summary>
    static string AiFolder => Path.Combine(Job.Root(), "_ai");

    static void Until(Func<bool> done, int seconds = 60)
    {
        // Sleeps 10 ms between passes and pumps messages with DoEvents so the window's loop keeps
        // turning on this thread; on timeout it returns quietly and leaves the caller's assert to
        // fail.
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done() && DateTime.UtcNow < end) { Application.DoEvents(); Thread.Sleep(10); }
    }

    /// Runs the body with the main window as Main builds it, its message loop turning; windows it opens are kept in <paramref name="body"/>'s list.
    static void OnScreen(Func<ShellForm, List<Form>, Task> body)
    {
        var old = SynchronizationContext.Current;
        // With this context the body's awaits resume on this thread through the message queue,
        // which Until pumps; the previous context is put back in finally.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        var opened = new List<Form>();
        // Modeless windows are only recorded; a modal one is recorded and answered with Cancel at
        // once, so no dialog blocks the test.
        Ui.TestModeless = opened.Add;
        Ui.TestModal = f => { opened.Add(f); return DialogResult.Cancel; };
        var shell = new ShellForm { Size = new Size(1300, 820) };
        try
        {
            shell.Show();
            Application.DoEvents();
            var t = body(shell, opened);
            // Up to 120 s of pumping lets the body's continuations run; GetResult then rethrows a
            // failed assert from inside the body as itself, not wrapped in an AggregateException.
            Until(() => t.IsCompleted, 120);
            t.GetAwaiter().GetResult();
        }
        finally
        {
            // Only a body that opened a part leaves one to close.
            if (shell.Part != null) shell.ClosePart(true);
            foreach (var f in opened) f.Dispose();          // kept from the screen, so not among the open forms
            shell.Dispose();
            SynchronizationContext.SetSynchronizationContext(old);
        }
    }

    static async Task OpenWithStudy(ShellForm shell, string name)
    {
        // The shape expression is a cylinder of radius 20 and height 100 with a radius 15 cylinder
        // cut out of it: a tube.
        await shell.OpenPartAsync(TestEnv.Step(name, "Part.makeCylinder(20,100).cut(Part.makeCylinder(15,100))"));
        // The study is made directly as an internal flow named Study 1, and the shell is refreshed
        // after it.
        SoloWindows.CreateStudy(shell.Part!, "Study 1", FlowType.Internal);
        shell.Refresh2();
    }

    // --- job 4: the self-test ---

    [Fact]
    public void SelfTestIsRefusedBeforeSignUpAndBehindTheGateChecksTheShellIntoSelftestJson()
    {
        var step = TestEnv.Step("plate", TestEnv.BoxWithHole);
        // A random six-character suffix gives each run its own output folder.
        var dir = Path.Combine(TestEnv.Home, "selftest-" + Guid.NewGuid().ToString("N").Substring(0, 6));
        var psi = new ProcessStartInfo("mono", $"\"{Path.Combine(AppContext.BaseDirectory, "Calsavel.exe")}\" --selftest \"{step}\" --out \"{dir}\"")
        { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        using (var p = Process.Start(psi)!)
        {
            // Stderr is read asynchronously while stdout is read to the end here, so neither pipe
            // can fill and stall the child before WaitForExit.
            var err = p.StandardError.ReadToEndAsync();
            p.StandardOutput.ReadToEnd();
            Assert.True(p.WaitForExit(60000));
            // Exit code 3 with "Sign up first" on stderr is the refusal before sign-up, and the
            // output folder must then not exist.
            Assert.Equal(3, p.ExitCode);
            Assert.Contains("Sign up first", err.Result);
        }
        Assert.False(Directory.Exists(dir));

        // behind the gate: the call Main makes after sign-up
        var old = SynchronizationContext.Current;
        // SelfTest.Run is called in-process as Main calls it after sign-up; the synchronization
        // context is saved and restored around it.
        try { Assert.Equal(0, SelfTest.Run(step, dir, TimeSpan.FromSeconds(120))); }
        finally { SynchronizationContext.SetSynchronizationContext(old); }
        var report = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "selftest.json")))!;
        var checks = report["checks"]!.AsArray();
        // Every check must be ok; a failing one puts its name and detail into the assert message.
        Assert.All(checks, c => Assert.True((bool)c!["ok"]!, (string?)c["name"] + ": " + (string?)c["detail"]));
        Assert.Contains(checks, c => (string?)c!["name"] == "study list stored as the add-in stores it");
        Assert.Equal((0, 7), ((int)report["exit"]!, (int)report["part"]!["bodies"]![0]!["faces"]!));
    }

    [Fact]
    public void SelfTestReportsAMissingStepAsAFailureAndAnUnreadableOneInPlainWords()
    {
        var dir = Path.Combine(TestEnv.Home, "selftest-none");
        // A null STEP path makes Run return 1, yet the report is still written, with the exception
        // text and the home check first.
        Assert.Equal(1, SelfTest.Run(null!, dir, TimeSpan.FromSeconds(30)));
        var report = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "selftest.json")))!;
        Assert.Contains("--selftest needs a STEP file", (string?)report["exception"]);
        Assert.Equal("Solo's home is not the add-in's", (string?)report["checks"]![0]!["name"]);

        var bad = Path.Combine(dir, "bad.step");
        File.WriteAllText(bad, "ISO-10303-21;\nnot a step file\n");
        var old = SynchronizationContext.Current;
        // An unreadable STEP is not a self-test failure: Run returns 0, and the report holds an
        // "unreadable" open_problem, a plain-words status and a passed check that the server lived
        // through it.
        try { Assert.Equal(0, SelfTest.Run(bad, dir, TimeSpan.FromSeconds(60))); }
        finally { SynchronizationContext.SetSynchronizationContext(old); }
        report = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "selftest.json")))!;
        Assert.Equal("unreadable", (string?)report["open_problem"]!["code"]);
        Assert.StartsWith("We could not read the shapes in \"bad.step\"", (string?)report["status"]);
        Assert.Contains(report["checks"]!.AsArray(), c => (string?)c!["name"] == "the server survives a bad file" && (bool)c["ok"]!);
    }

    // --- job 19: AI study and AI review on the free plan ---

    const string AiStudyFree = "AI study is in the full version. Without it, set up the study by hand in the six steps, run it, and read the results and the verdict.";

    [Fact]
    public void AiStudyAndAiReviewAreRefusedOnTheFreePlanInTheCodesWords() => OnScreen(async (shell, opened) =>
    {
        Assert.True(SoloPlan.IsFree);
        // The existing _ai folders are listed first, so the end of the test can show that the
        // refusals sent nothing new.
        var before = Directory.Exists(AiFolder) ? Directory.GetDirectories(AiFolder) : new string[0];
        var aiBtn = All(shell).OfType<RibbonButton>().Single(b => b.AccessibleName == "AI study");
        Assert.Equal(AiStudyFree, aiBtn.AccessibleDescription);
        Click(aiBtn);
        Assert.Equal(AiStudyFree, shell.StatusText);            // no part: the plan's sentence

        await OpenWithStudy(shell, "tube");
        Click(aiBtn);
        // With a part open, the same button opens the AI study window, which the hooks place in
        // opened.
        var w = Assert.Single(opened, f => f.Text == "Calsavel CFD: AI study");
        var log = All(w).OfType<RichTextBox>().Single();
        Assert.Equal(AiStudyFree, log.Text);
        All(w).OfType<TextBox>().Single(t => t.AccessibleName == "What you want to study").Text = "air through the tube at 2 m/s";
        Click(All(w).OfType<Button>().Single(b => b.Text == "Send"));
        // On the free plan, Send appends the same sentence after a blank line, and Go stays
        // disabled.
        Assert.Equal(AiStudyFree + "\n\n" + AiStudyFree, log.Text);
        Assert.False(All(w).OfType<Button>().Single(b => b.Text == "Go: set up and run").Enabled);
        // AiAssist.Send refuses on its own with InvalidOperationException, so the refusal does not
        // rest on the window alone.
        Assert.Equal("Not sent: the AI is in the full version.", Assert.Throws<InvalidOperationException>(() => AiAssist.Send(new { task = "study_plan" })).Message);

        // the review of a run: the set-up review sends nothing, the result review says the plan's words
        var res = Path.Combine(TestEnv.Home, "run1", "results");
        Directory.CreateDirectory(res);
        File.WriteAllText(Path.Combine(res, "summary.json"), "{\"verdict\":\"Good enough for engineering use.\"}");
        // Setup is given the run folder, the parent of results.
        AiReview.Setup(Path.GetDirectoryName(res)!, null);
        var host = new FlowLayoutPanel { Visible = false };
        // On the free plan the host gets just the header and SoloFree.ReviewLine, with no
        // findings.
        AiReview.Ask(shell.Part!.Doc, host, () => { }, res);
        Assert.Equal(new[] { "AI review of the result", SoloFree.ReviewLine }, Labels(host));
        // This holds when no _ai folder exists or no folder was added since the start.
        Assert.False(Directory.Exists(AiFolder) && Directory.GetDirectories(AiFolder).Except(before).Any());
    });

    [Fact]
    public void AiStudyGoSetsThePlanUpAsItsStudyAndStopsAtTheSignUpCard() => OnScreen(async (shell, opened) =>
    {
        SoloPlan.TestFree = false;                 // this test's own call: a plan with the AI
        Ui.TestScript = new Queue<string>(new[] { "yes" });                 // AI study's consent
        try
        {
            await shell.OpenExampleAsync("duct");
            Click(All(shell).OfType<RibbonButton>().Single(b => b.AccessibleName == "AI study"));
            var w = Assert.Single(opened, f => f.Text == "Calsavel CFD: AI study");
            var go = All(w).OfType<Button>().Single(b => b.Text == "Go: set up and run");
            foreach (var q in new[] { "air through the duct at 3 m/s", "the same at 1.5 m/s" })    // the latest speed counts
            {
                All(w).OfType<TextBox>().Single(t => t.AccessibleName == "What you want to study").Text = q;
                Click(All(w).OfType<Button>().Single(b => b.Text == "Send"));
                Until(() => go.Enabled);            // the engine stand-in's plan: inside the body "Air"
            }
            Click(go);
            // Go sets the study up, then stops at sending: the log ends with the run error, and
            // the last window opened is the welcome card.
            Assert.EndsWith("The run was not sent: ERROR The run was not started (see the message).", All(w).OfType<RichTextBox>().Single().Text);
            Assert.Equal("Calsavel CFD: Welcome to Calsavel CFD", opened.Last().Text);
            var st = Study.Analyse(shell.Part!.Doc);
            Assert.Equal(("AI study", FlowType.Internal, true), (Studies.Active(shell.Part.Doc).Name, st.Type, st.Ok));
            // 4e-4 m² is 0.02 m × 0.02 m, the duct's 20 mm square ends, compared to 9 decimals; a
            // speed of 1.5 shows the second question's plan replaced the first.
            Assert.All(st.Ports, p => Assert.Equal(4e-4, p.AreaM2, 9));          // inlet and outlet on the duct's 20 x 20 mm ends
            Assert.Equal(1.5, st.Inlets.Single().Speed);
        }
        finally { SoloPlan.TestFree = null; }
    });

    // --- job 20: the CFD Tutor and its finder ---

    [Fact]
    public void TutorListsTheCommandsForAQuestionOnTheFreePlanAndItsButtonsRunThem() => OnScreen(async (shell, opened) =>
    {
        // The tube study gives the finder an active study to open steps on.
        await OpenWithStudy(shell, "tube");
        Click(All(shell).OfType<RibbonButton>().Single(b => b.AccessibleName == "CFD Tutor"));
        var tutor = Assert.IsType<TutorWindow>(Assert.Single(opened));
        tutor.QuestionBox.Text = "where do I set the inlet speed";
        // On the free plan the finder ranks commands by the question's words as it is set, before
        // any Ask.
        Assert.Equal("2 Boundaries: inlets, outlets, walls", tutor.HitTitles[0]);
        Assert.Equal("Without the AI: Calsavel's commands for these words (Enter opens the first)", tutor.FootText);
        Click(tutor.AskButton);
        // Ask then shows SoloFree.TutorLine instead of sending anything.
        Assert.Equal(SoloFree.TutorLine, tutor.StatusText);

        // Enter opens the first command: 2 Boundaries on the open study
        typeof(Control).GetMethod("OnKeyDown", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .Invoke(tutor.QuestionBox, new object[] { new KeyEventArgs(Keys.Enter) });
        // Enter, raised through the protected OnKeyDown, opens the first hit, 2 Boundaries, on
        // Study 1.
        Assert.StartsWith("Calsavel CFD: Boundaries · Study 1", opened.Last().Text);

        // an answer's button runs the command it names
        int fluid = SoloFinder.Index().FindIndex(c => c.Title.StartsWith("3 Fluid & flow"));
        // An action id is "c" plus an index into SoloFinder.Index(), so the id is built from where
        // 3 Fluid & flow sits in that list; with no label given, the button shows the command's
        // title.
        tutor.ShowAnswer(JsonDocument.Parse($"{{\"steps\":[\"Open 3 Fluid & flow.\"],\"actions\":[{{\"id\":\"c{fluid}\"}}]}}").RootElement);
        var go = All(tutor).OfType<Button>().Single(b => b.Text == "3 Fluid & flow: air, water, turbulence ›");
        // Only windows opened after the click are searched, so the Boundaries window from Enter
        // cannot satisfy the check.
        int before = opened.Count;
        Click(go);
        Assert.Contains(opened.Skip(before), f => f.Text.Contains("3 Fluid & flow"));
    });

    [Fact]
    public void AnAnswerGivesButtonsOnlyForCommandsItMayOpenAndSaysSoWhenNothingIsUsable()
    {
        var ran = new List<int>();
        // The first argument is a function that returns null, and the second records the command
        // index each button runs.
        using var tutor = new TutorWindow(() => null!, ran.Add);
        Control answer() => All(tutor).OfType<FlowLayoutPanel>().Last(p => p.FlowDirection == FlowDirection.TopDown);
        // Only c1 yields a button: x2 lacks the c prefix, c9999 and c-1 name no command, and the
        // last action has no id; a step may be a string or an object with text, and a blank note
        // adds no line.
        tutor.ShowAnswer(JsonDocument.Parse("{\"steps\":[\"Open it.\",{\"text\":\"Type it.\"}],\"note\":\"  \",\"actions\":["
            + "{\"id\":\"c1\",\"label\":\"Boundaries\"},{\"id\":\"x2\"},{\"id\":\"c9999\"},{\"id\":\"c-1\"},{\"label\":\"none\"}]}").RootElement);
        Assert.Equal(new[] { "1. Open it.", "2. Type it.", "Boundaries ›", TutorWindow.AnsweredBy + "Turn off in Settings" }, Labels(answer()));
        Click(All(tutor).OfType<Button>().Single(b => b.Text == "Boundaries ›"));
        // The button runs index 1, the number after "c", whatever its label says.
        Assert.Equal(new[] { 1 }, ran);

        // Steps that are not an array and a bare "c" id leave nothing usable, so the panel shows
        // NoAnswer and the footer only.
        tutor.ShowAnswer(JsonDocument.Parse("{\"steps\":\"not a list\",\"actions\":[{\"id\":\"c\"}]}").RootElement);
        Assert.Equal(new[] { TutorWindow.NoAnswer, TutorWindow.AnsweredBy + "Turn off in Settings" }, Labels(answer()));
    }

    // --- the rules: AI study's plan, the review's findings, the consent ---

    [Fact]
    public async Task AiStudyPlansAreCheckedBeforeGoInTheCodesWords()
    {
        // two bodies with names of their own, as a CAD program writes them
        var path = Path.Combine(TestEnv.Home, "duct-heater.step");
        // The STEP is made by feeding a script on stdin to python3 "-" using FreeCAD: a 100 × 20 ×
        // 20 mm box named Duct, and a 10 mm cube named Heater at x = 200 mm.
        var psi = new ProcessStartInfo("/usr/bin/python3", "-") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
        using (var py = Process.Start(psi)!)
        {
            py.StandardInput.Write("import sys\nsys.path.append('/usr/lib/freecad-python3/lib')\nimport FreeCAD, Part, Import\nd = FreeCAD.newDocument()\n"
                + "a = d.addObject('Part::Feature', 'Duct'); a.Shape = Part.makeBox(100, 20, 20)\n"
                + "b = d.addObject('Part::Feature', 'Heater'); b.Shape = Part.makeBox(10, 10, 10, FreeCAD.Vector(200, 0, 0))\n"
                + $"Import.export([a, b], '{path}')\n");
            // Closing stdin ends the script; stdout is drained before WaitForExit so the child
            // cannot block on a full pipe.
            py.StandardInput.Close(); py.StandardOutput.ReadToEnd(); py.WaitForExit();
        }
        using var geo = TestEnv.Geo();
        var part = await StepPartModel.OpenAsync(geo, path);
        const string fluid = "Duct", solid = "Heater";
        // The body names come from the STEP file in the order they were exported.
        Assert.Equal(new[] { fluid, solid }, Study.Bodies(part.Doc).Select(b => b.Name));
        // the part as the AI is told it: the heater's corners in cm, as their keys say
        var heater = JsonSerializer.SerializeToElement(AiStudy.Describe(part.Doc)).GetProperty("bodies")[1];
        // 200 mm is 20 cm, and the 10 mm cube spans 1 cm on each axis, so the two corners read
        // [20,0,0] and [21,1,1].
        Assert.Equal("[20,0,0] [21,1,1]", heater.GetProperty("size_cm") + " " + heater.GetProperty("to_cm"));
        List<string> Problems(string json) => AiStudy.Problems(part.Doc, JsonDocument.Parse(json).RootElement);

        // With the type "around", only the missing type is reported; the negative wind speed adds
        // no line of its own.
        Assert.Equal(new[] { "The plan has no study type yet." }, Problems("{\"type\":\"around\",\"wind_speed\":-1}"));
        // "x+" is not one of the six directions, which are written sign first, and a missing speed
        // counts as not above 0.
        Assert.Equal(new[] { "The wind needs a speed above 0.", "The wind needs a direction (+X, -X, +Y, -Y, +Z or -Z)." },
            Problems("{\"type\":\"wind\",\"wind_dir\":\"x+\"}"));
        // no up in the plan: the part's own (+Z, assumed) is taken
        Assert.Equal(new[] { "The wind blows along -Z, which is also the up axis (+Z): the wind blows across \"up\"." },
            Problems("{\"type\":\"wind\",\"wind_speed\":3,\"wind_dir\":\"-Z\"}"));
        // With up given as +Y, a +X wind lies across up, so the plan has no problems.
        Assert.Empty(Problems("{\"type\":\"wind\",\"wind_speed\":3,\"wind_dir\":\"+X\",\"up\":\"+Y\"}"));

        // A complete inside plan: a speed inlet of 2 on face 1 and an outlet on face 2 of the
        // fluid body.
        Assert.Empty(Problems($"{{\"type\":\"inside\",\"fluid_body\":\"{fluid}\",\"boundaries\":[" +
            $"{{\"body\":\"{fluid}\",\"face\":1,\"role\":\"inlet\",\"kind\":\"speed\",\"value\":2}},{{\"body\":\"{fluid}\",\"face\":2,\"role\":\"outlet\"}}]}}"));
        // The lines follow the boundaries in order. The pressure inlet gets two: no speed above 0,
        // and pressure belongs in 2 Boundaries. Next come the outlet on the solid and face 7 of a
        // six-face box. Then the unknown body, and last face 1 used twice, named as body#face.
        Assert.Equal(new[]
        {
            $"The inlet on face 1 of \"{fluid}\" needs a speed or a flow rate above 0.",
            $"The inlet on face 1 of \"{fluid}\" needs a speed (m/s) or a flow rate (m³/s); an inlet by pressure is set in 2 Boundaries.",
            $"The outlet on face 2 of \"{solid}\" is not on the fluid body \"{fluid}\": inlets and outlets are faces of the fluid body.",
            $"\"{fluid}\" has no face 7 (it has 6).",
            "A boundary is on \"nothing\", which is not a body of the part.",
            $"A face is used for two boundaries: {fluid}#1.",
        }, Problems($"{{\"type\":\"inside\",\"fluid_body\":\"{fluid}\",\"boundaries\":[{{\"body\":\"{fluid}\",\"face\":1,\"role\":\"inlet\",\"kind\":\"pressure\"}}," +
            $"{{\"body\":\"{solid}\",\"face\":2,\"role\":\"outlet\"}},{{\"body\":\"{fluid}\",\"face\":7,\"role\":\"outlet\"}},{{\"body\":\"nothing\",\"face\":1}},{{\"body\":\"{fluid}\",\"face\":1,\"role\":\"outlet\"}}]}}"));
        // An empty inside plan fails on three counts: no fluid body, no inlet and no outlet.
        Assert.Equal(new[] { "Flow inside a part needs the fluid modelled as its own body: name the fluid body.", "The plan has no inlet.", "The plan has no outlet." },
            Problems("{\"type\":\"inside\"}"));
        // A wind plan in water and a porous body outside an inside flow each get their own line.
        Assert.Equal(new[]
        {
            "Wind round a part and a part in still air are in air. For a part in water, model the water as a body and ask for the flow inside it.",
            $"\"{solid}\" is porous: a porous body is set up through AI study in a flow inside a part only.",
        }, Problems($"{{\"type\":\"wind\",\"wind_speed\":1,\"wind_dir\":\"+X\",\"up\":\"+Z\",\"medium\":\"Water\",\"bodies\":[{{\"name\":\"{solid}\",\"role\":\"porous\",\"porous_points\":\"150:2000\"}}]}}"));

        // a porous body's data: at most two usable speed:pressure pairs, or a screen's open area
        Assert.Equal(new[] { (150.0, 2000.0), (600.0, 12000.0) }, AiStudy.PorPoints(" 150 : 2000; x:1; 0:5; 600:12000; 900:20000"));
        // Without a colon no pair is read, so the list is empty.
        Assert.Empty(AiStudy.PorPoints("150-2000"));
        // Even with a 99 % open area, the porous body is reported as lacking its resistance.
        Assert.Contains($"The porous body \"{solid}\" needs its resistance: the pressure drop at a face speed (from its data sheet), or a screen's open area in percent.",
            Problems($"{{\"type\":\"inside\",\"bodies\":[{{\"name\":\"{solid}\",\"role\":\"porous\",\"porous_open_pct\":99}}]}}"));
        var plan = JsonDocument.Parse("{\"fineness\":\"fine\",\"checklist\":[{\"text\":\"Check the inlet.\"},{\"level\":\"red\",\"text\":\"No outlet.\"}]}").RootElement;
        // "fine" comes back as Standard.
        Assert.Equal("Standard", AiStudy.Fineness(plan));
        // A checklist item with no level is taken as orange.
        Assert.Equal(new[] { ("orange", "Check the inlet."), ("red", "No outlet.") }, AiStudy.Checklist(plan));
    }

    [Fact]
    public void TheResultReviewShowsItsFindingsInCalsavelsWordsAndNotesUnitsSwitchedSince()
    {
        var res = Path.Combine(TestEnv.Home, "run-review", "results");
        Directory.CreateDirectory(res);
        File.WriteAllText(Path.Combine(res, "summary.json"), "{\"verdict\":\"Good enough for engineering use.\"}");
        // The shown text turns "playbook" into Calsavel's reference runs and drops the § marks;
        // the finding with an empty title is dropped.
        File.WriteAllText(Path.Combine(res, "ai_review.json"), """
            {"summary":"The mesh is coarse (§3). The playbook says rerun .",
             "findings":[{"level":"important","title":"Coarse mesh (§3, §7d)","text":"The playbook shows 5 % drift on such a mesh (see §3).","basis":"playbook §3"},
                         {"level":"info","title":"","text":"dropped"},
                         {"level":"info","title":"Inlet","text":"Fine.","basis":"your inlet"}]}
            """);
        // The review was written in US units, while the units now read SI, which adds the closing
        // note about units.
        File.WriteAllText(Path.Combine(res, "ai_review.units.txt"), "US (inch, ft/s, CFM, inH2O, °F)");
        // With AiChecks set to "yes", the review is shown.
        new UserSettings { AiChecks = "yes" }.Save();
        var host = new FlowLayoutPanel { Visible = false };
        // The units function is static, so the real one is saved and put back in finally for later
        // tests.
        var units = Finder.UnitsText;
        SoloPlan.TestFree = false;                 // this test's own call: a plan with the AI
        try
        {
            Finder.UnitsText = () => "SI (mm, m/s, l/s, Pa, °C)";
            AiReview.Result(host, res, null!, default, "Good enough for engineering use.");
        }
        finally { SoloPlan.TestFree = null; Finder.UnitsText = units; }
        Assert.Equal(new[]
        {
            "AI review of the result",
            "The mesh is coarse. Calsavel's reference runs say rerun.",
            "⚠ Coarse mesh",
            "Calsavel's reference runs show 5 % drift on such a mesh.  (Calsavel's reference runs)",
            "• Inlet",
            "Fine.  (your inlet)",
            "AI Checks by Claude (Anthropic) from the study's set-up and the run's numbers; your CAD model never leaves your PC · advice only · Turn off in Settings",
            "This review was written while the part was in US units: its numbers are in those units.",
        }, Labels(host));
        // Result makes visible the host, which was created hidden.
        Assert.True(host.Visible);

        // a refusal for the licence reads as what to do; the review's key ignores case, spaces and noise digits
        Assert.Equal("The Calsavel service could not confirm your licence for the AI. Open Settings › Licence to check it, then ask again.", AiAssist.Why("licence needs a fresh check"));
        Assert.Equal("offline", AiAssist.Why("offline"));
        // 12.3456 and 12.35 give one key, as do "3.0000 pa" and "3 Pa", whereas 12.45 gives
        // another.
        Assert.Equal(AiReview.LooseKey("drag 12.35 N,  dp 3 Pa"), AiReview.LooseKey(" Drag  12.3456 N, dp 3.0000 pa "));
        Assert.NotEqual(AiReview.LooseKey("drag 12.35 N"), AiReview.LooseKey("drag 12.45 N"));
    }

    [Fact]
    public void TutorConsentIsAskedOnceAndAgreeingSwitchesTheRunChecksOnUnlessAlreadyDecided()
    {
        // earlier consents count once migrated; a decided "no" is kept
        new UserSettings { AiStudy = "yes" }.Save();
        // An earlier "yes" to AI study carries over to AiChecks; a decided "no" stays even with
        // AiReports "yes"; with nothing set, AiChecks becomes "ask".
        SoloAiConsent.Migrate();
        Assert.Equal("yes", UserSettings.Load().AiChecks);
        new UserSettings { AiReports = "yes", AiChecks = "no" }.Save();
        SoloAiConsent.Migrate();
        Assert.Equal("no", UserSettings.Load().AiChecks);
        new UserSettings().Save();
        SoloAiConsent.Migrate();
        Assert.Equal("ask", UserSettings.Load().AiChecks);

        var old = SynchronizationContext.Current;
        var (study, units) = (Finder.StudyText, Finder.UnitsText);
        var before = Directory.Exists(AiFolder) ? Directory.GetDirectories(AiFolder) : new string[0];
        SoloPlan.TestFree = false;                 // this test's own call: a plan with the AI
        // Scripted consent answers, taken in order: "no" for the first Ask, "yes" for the second.
        Ui.TestScript = new Queue<string>(new[] { "no", "yes" });
        try
        {
            using var tutor = new TutorWindow(() => null!, _ => { });
            tutor.Show();
            tutor.QuestionBox.Text = "How do I set an inlet?";
            Click(tutor.AskButton);
            // Refusing sends nothing and leaves both settings at "ask".
            Assert.Equal("Nothing was sent. Ask again when you want the Tutor to answer.", tutor.StatusText);
            Assert.Equal(("ask", "ask"), (UserSettings.Load().AiTutor, UserSettings.Load().AiChecks));
            Assert.False(Directory.Exists(AiFolder) && Directory.GetDirectories(AiFolder).Except(before).Any());

            Click(tutor.AskButton);
            // The consent text was shown, and the "yes" switched AiChecks on too, because it was
            // still "ask".
            Assert.Contains(Ui.TestLog, l => l.Contains(TutorWindow.ConsentText));
            Assert.Equal(("yes", "yes"), (UserSettings.Load().AiTutor, UserSettings.Load().AiChecks));
            Assert.Equal("Asking the Tutor…", tutor.StatusText);
            // Exactly one new _ai folder holds request.json; with no part open, the study field is
            // SoloAi.NoPart.
            var sent = JsonNode.Parse(File.ReadAllText(Path.Combine(Assert.Single(Directory.GetDirectories(AiFolder).Except(before)), "request.json")))!;
            Assert.Equal(("ask", "How do I set an inlet?", SoloAi.NoPart), ((string?)sent["op"], (string?)sent["question"], (string?)sent["study"]));
            tutor.Close();
            Assert.Empty(Directory.GetDirectories(AiFolder).Except(before));     // closing stops the wait and takes the request back
        }
        finally
        {
            // Restores the plan, the scripted answers, the finder's functions and the
            // synchronization context even when an assert fails.
            SoloPlan.TestFree = null; Ui.TestScript = null; (Finder.StudyText, Finder.UnitsText) = (study, units);
            SynchronizationContext.SetSynchronizationContext(old);
        }
    }
}
