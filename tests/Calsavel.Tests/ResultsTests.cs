/*
 * Drives the results, report, video and compare windows against real run folders: each fact builds
 * the duct, runs it through SoloRun's queue with Run, then opens a window on the run and checks
 * its labels and tables, often read from private fields by reflection. Messages the 3D page would
 * send are passed straight to each window's private handler by Page, and Pump keeps the queue
 * ticking and window messages flowing while work finishes. Summary rewrites a run's summary.json
 * so that windows opened afterwards see the edited results. The constructor and Dispose swap the
 * UI hooks, the synchronization context and two user settings in and back out, so each fact starts
 * from the same state.
 */
using System.Reflection;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Calsavel.Geo;

namespace Calsavel.Tests;

/// <summary>
/// Jobs 15-18 (6 Results, report, video, compare) on run folders the engine's stand-in really made:
/// a duct's job written the way Job.Submit writes it behind the sign-up gate (SoloJob.Write: the
/// geometry reader's export_job), run by SoloRun's queue through solo_runner.py. The 3D page is a
/// stand-in that draws and sends nothing, so the page's own messages are handed to the windows'
/// message handlers, as the page would send them.
/// </summary>
public class ResultsTests : IDisposable
{
    /// <summary>
    /// The user's units and report folder as they stand before any fact changes them; Dispose
    /// writes both back. Each field calls UserSettings.Load on its own.
    /// </summary>
    readonly string? units = UserSettings.Load().Units, reportFolder = UserSettings.Load().ReportFolder;
    /// <summary>
    /// Every modal dialog and toast the windows raise, recorded as "title: texts" or "toast:
    /// title", for facts that check what the user was asked or told.
    /// </summary>
    readonly List<string> shown = new();
    /// <summary>
    /// The context in place before the constructor replaces it; Dispose restores it as its last
    /// step.
    /// </summary>
    readonly SynchronizationContext? context = SynchronizationContext.Current;

    public ResultsTests()
    {
        TestEnv.Init();
        SoloRun.Reset();
        // No owner window, so the windows open on their own.
        Ui.Owner = null;
        // Continuations the windows post are queued as window messages on this thread, so they run
        // only when Pump or Run calls Application.DoEvents.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());   // the window thread's, as under Application.Run
        // Toasts are recorded instead of shown.
        Ui.TestToast = t => shown.Add("toast: " + t.Title);
        Ui.TestModeless = f => f.Show();          // what Ui.Modeless does on a screen, whatever another test left in Ui.NoScreen
        // Modal dialogs never show: each is recorded with its texts, a question whose title
        // contains "Delete run" is answered Yes so the deletion goes ahead, and every other dialog
        // gets OK.
        Ui.TestModal = f => { shown.Add(f.Text + ": " + Texts(f)); return f.Text.Contains("Delete run") ? DialogResult.Yes : DialogResult.OK; };
    }

    public void Dispose()
    {
        // Puts back the units and report folder, which SetUnits and the report fact overwrite.
        var u = UserSettings.Load(); u.Units = units!; u.ReportFolder = reportFolder!; u.Save();
        // A run still going is killed before waiting jobs are cancelled and the queue is reset, so
        // no job of this fact starts after it.
        SoloRun.KillLive(); SoloRun.CancelWaiting(); SoloRun.Reset();
        Ui.TestModal = null; Ui.TestModeless = null; Ui.TestToast = null; Ui.TestMenu = null; SoloEngine.TestStart = null;
        PostWindow.CloseCurrent(); CompareWindow.CloseCurrent();
        // The open forms are copied to a list first, because disposing a form removes it from
        // Application.OpenForms while it is being enumerated.
        foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) f.Dispose();
        SynchronizationContext.SetSynchronizationContext(context);
    }

    // --- runs of TestEnv's duct ---

    static string Face(StepPartModel part, double xMm) => part.Faces(part.Bodies.Single().Id).Single(f => Math.Abs(f.CentroidMm![0] - xMm) < 1).Id!;

    /// A run at the given inlet speed, written as Job.Submit writes it once the gate lets it go, run to its end.
    static RunInfo Run(StepPartModel part, double speed)
    {
        // Sets the inlet speed on the face whose centroid lies at x = 0 mm (Face matches within 1
        // mm). At 2 m/s through the duct's 20 x 20 mm section the flow is 2 × 0.0004 m² = 0.0008
        // m³/s, the 0.8 l/s the facts expect.
        Roles.Write(part, Face(part, 0), Role.Inlet, speed);
        var dir = TestEnv.WriteJob(part, meshOnly: false);
        // Single throws unless exactly one of the document's runs points at the new job folder.
        var r = Studies.Runs(part.Doc).Single(x => x.JobFolder == dir);
        var end = DateTime.UtcNow.AddSeconds(40);
        // Polls every 100 ms for up to 40 s until the job is not live and the queue holds no live
        // job; each pass calls SoloWindows.Tick for the part and processes window messages.
        while ((RunState.Read(dir).Live || SoloRun.Live != null) && DateTime.UtcNow < end) { SoloWindows.Tick(part); Application.DoEvents(); Thread.Sleep(100); }
        SoloWindows.Tick(part);                                                 // collects the results into the run folder
        // A timeout falls through to here, so a run that did not end within 40 s fails on its
        // status.
        Assert.Equal("done", RunState.Read(dir).Status);
        return r;
    }

    static void Pump(int ms, Func<bool>? until = null)
    {
        var end = DateTime.UtcNow.AddMilliseconds(ms);
        // Runs for ms milliseconds, or stops sooner once until returns true; with no until the
        // null result never equals true, so the full time is spent. Each 50 ms pass ticks the
        // queue and processes window messages, letting Page's handlers and queued jobs finish.
        while (DateTime.UtcNow < end && until?.Invoke() != true) { SoloRun.Tick(); Application.DoEvents(); Thread.Sleep(50); }
    }
    /// <summary>
    /// Takes the text of each visible control under c, or of every control when c itself is not
    /// shown, since WinForms reports Visible false for children of a hidden form and a recorded
    /// modal dialog would otherwise give no text. Blank texts are dropped and the rest joined with
    /// " | ".
    /// </summary>
    static string Texts(Control c) => string.Join(" | ", All(c).Where(x => x.Visible || !c.Visible).Select(x => x.Text).Where(t => !string.IsNullOrWhiteSpace(t)));
    /// <summary>
    /// Depth first: the control itself, then each child's subtree in order.
    /// </summary>
    static IEnumerable<Control> All(Control c) => new[] { c }.Concat(c.Controls.Cast<Control>().SelectMany(All));
    /// <summary>
    /// Reads a private instance field by name; a renamed or missing field makes GetField return
    /// null and the call throw.
    /// </summary>
    static T Field<T>(object o, string name) => (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(o)!;
    /// A message from the 3D page, handed to the window's own handler (the page's stand-in sends none).
    static void Page(Form w, string type, string json = "{}")
    {
        // VideoStudio's handler is OnMsg, every other window's OnViewerMessage; both take the
        // message type and its JSON text.
        w.GetType().GetMethod(w is VideoStudio ? "OnMsg" : "OnViewerMessage", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(w, new object[] { type, json });
        // Gives the work the handler posted 300 ms to run.
        Pump(300);
    }
    /// The result table's rows: label -> value.
    static Dictionary<string, string> Tiles(PostWindow w)
    {
        // resTab is the window's private result table; row 0 is skipped, so rows are read from 1.
        var t = Field<TableLayoutPanel>(w, "resTab");
        var rows = new Dictionary<string, string>();
        // A row counts only when both columns hold a control and the label does not span both,
        // which leaves out rows laid across the table. Label and value are each the first
        // non-empty text in that control's subtree other than the ⓘ marker; a repeated label keeps
        // the later row's value.
        for (int r = 1; r < t.RowCount; r++)
            if (t.GetControlFromPosition(0, r) is Control k && t.GetControlFromPosition(1, r) is Control v && t.GetColumnSpan(k) == 1)
                rows[All(k).Select(x => x.Text).First(s => !string.IsNullOrEmpty(s) && s != "ⓘ")] = All(v).Select(x => x.Text).First(s => !string.IsNullOrEmpty(s) && s != "ⓘ");
        return rows;
    }
    /// <summary>
    /// Any results window is closed first, so the one returned is newly opened on this run's job
    /// folder and reads the summary as it now stands; the 200 ms pump lets it finish loading.
    /// </summary>
    static PostWindow Open(StepPartModel part, RunInfo r) { PostWindow.CloseCurrent(); var w = SoloWindows.OpenPost(part, null, null, r.JobFolder)!; Pump(200); return w; }
    static void Summary(RunInfo r, Action<JsonObject> edit)
    {
        // summary.json in the run's results folder; the edited object is written back whole, so
        // only windows opened afterwards see the change.
        var f = Path.Combine(Studies.ResultsDir(r), "summary.json");
        var s = JsonNode.Parse(File.ReadAllText(f))!.AsObject();
        edit(s);
        File.WriteAllText(f, s.ToJsonString());
    }
    /// <summary>
    /// Saved to the user settings, so windows opened after this show the new units.
    /// </summary>
    static void SetUnits(string u) { var s = UserSettings.Load(); s.Units = u; s.Save(); }

    // --- the jobs ---

    [Fact]
    public void ResultsWindowShowsTheRunMeasuresItKeepsAViewAndDeletesARun()
    {
        var (geo, part) = TestEnv.Duct();
        using var _ = geo;
        // At 2 m/s the flow is 0.8 l/s, as the heading below expects.
        var r = Run(part, 2.0);
        var s = JsonNode.Parse(File.ReadAllText(Path.Combine(Studies.ResultsDir(r), "summary.json")))!;
        var w = Open(part, r);
        Assert.Equal(r.JobFolder, w.ShownRun!.JobFolder);
        Assert.Equal("Pressure drop 4.068 Pa at 0.8 l/s", Field<Label>(w, "head").Text);
        // The tile must equal summary.json's total pressure drop as Units.Show formats a pressure.
        Assert.Equal(Units.Show(Q.Pressure, (double)s["pressure_drop"]!["total_Pa"]!, false), Tiles(w)["Pressure drop"]);
        Assert.Equal((string)s["convergence"]!["text"]!, Field<Label>(w, "verdict").Text);
        Assert.False(Field<Label>(w, "changed").Visible);
        Assert.Contains("Can I trust it? · 1 worth a look", Texts(w));                       // Quality.html: the stand-in's warning

        // When the window pops up a menu, TestMenu returns the item to choose in place of showing
        // it: the one named Outlet 1, or null when the menu has none.
        Ui.TestMenu = m => m.Items.Cast<ToolStripItem>().FirstOrDefault(i => i.Text == "Outlet 1");   // Measure ▾ › Through a boundary › Outlet 1
        Page(w, "measure", "{\"i\":0}");
        // Waits up to 15 s until a measurement sits in the window's private measured map and its
        // busy flag is down.
        Pump(15000, () => Field<System.Collections.IDictionary>(w, "measured").Count > 0 && !Field<bool>(w, "mBusy"));
        var list = All(w).OfType<ListView>().Single(x => x.Items.Cast<ListViewItem>().Any(i => i.Text == "Outlet 1"));
        // The measurement list is the one ListView holding an Outlet 1 row; its first row's cells
        // joined with " | " start with the name and 0.8 l/s, the same flow that enters at the
        // inlet.
        Assert.StartsWith("Outlet 1 | 0.8 l/s", string.Join(" | ", list.Items[0].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(x => x.Text)));

        // The state message gives the window the view to keep; addView then asks for a name, and
        // the modal hook records the Save view dialog and answers OK.
        Page(w, "state", "{\"view\":{\"v\":1,\"cam\":[1,2,3]}}");                           // the page's view, then its Save view
        Page(w, "addView", "{\"name\":\"Inlet side\"}");
        Assert.Contains(shown, x => x.StartsWith("Save view"));
        // Saved views go to one file in the folder that holds the run folder.
        var views = Path.Combine(Path.GetDirectoryName(r.RunFolder)!, "Calsavel views.json");
        Assert.Contains("\"Inlet side\"", File.ReadAllText(views));
        Assert.Contains("Saved views  (1)", Texts(w));

        // Deletes run N of the active study with the last argument true; the "deleted" result must
        // also close the results window that showed the run.
        Assert.Equal("deleted", SoloWindows.DeleteRun(part, null, null, Studies.ActiveId(part.Doc), r.N, true));
        Assert.Empty(Studies.Runs(part.Doc));
        Assert.Null(PostWindow.Current);
        // The hook recorded the question and answered Yes, which is why the deletion went through.
        Assert.Contains(shown, x => x.Contains("Delete " + r.Label));
    }

    [Fact]
    public void ReportIsMadeByTheEnginesReportMakerAndDeliveredToTheReportsFolder()
    {
        var (geo, part) = TestEnv.Duct();
        using var _ = geo;
        var r = Run(part, 2.0);
        // A fresh reports folder per fact, named with four hex characters of a new GUID, so files
        // from another fact cannot be counted.
        var folder = Path.Combine(TestEnv.Home, "reports-" + Guid.NewGuid().ToString("N").Substring(0, 4));
        Directory.CreateDirectory(folder);
        var u = UserSettings.Load(); u.ReportFolder = folder; u.Save();
        var w = Open(part, r);
        w.ShowReport(true);
        // Submits with the note "For the team" and the formats html and pdf; the files arrive
        // later, so the pump waits up to 20 s for both.
        Assert.Equal("submitted", PostWindow.TestSubmit("For the team", "html,pdf"));
        Pump(20000, () => Directory.GetFiles(folder).Length >= 2);
        var made = Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(x => x).ToList();
        Assert.Equal(2, made.Count);
        // File names carry the run's heading with the drop rounded to 4.07 Pa and l/s written l-s,
        // as a slash cannot appear in a file name.
        Assert.All(made, f => Assert.StartsWith("duct · Duct · Pressure drop 4.07 Pa at 0.8 l-s · ", f));
        // Sorted by name the .html file comes before the .pdf, so made[1] is the PDF, whose text
        // starts with the %PDF header.
        Assert.Equal(new[] { ".html", ".pdf" }, made.Select(Path.GetExtension));
        Assert.StartsWith("%PDF", File.ReadAllText(Path.Combine(folder, made[1])));
        Assert.Contains("For the team", File.ReadAllText(Path.Combine(folder, made[0])));
        // a run in time offers its video of the flow in time
        Summary(r, s => s["transient"] = JsonNode.Parse("{\"end_time_s\":0.5}"));
        w = Open(part, r);
        w.ShowReport(true);
        Pump(200);
        // chipButtons is the window's private list of report chips; the video chip must be shown
        // for a run in time.
        Assert.True(Field<List<CheckBox>>(w, "chipButtons").Single(c => c.Text == "Flow in time video").Visible);
    }

    [Fact]
    public void RibbonsReportShowsTheReportPageAndBackTheResultsAcrossTheirPane()
    {
        var (geo, part) = TestEnv.Duct();
        using var _ = geo;
        Run(part, 2.0);
        // the ribbon's Report, through the finder's shell as the main window hooks it: step 6, then the report page
        new SoloFindShell(() => part, () => null!, null!, i => SoloWindows.OpenStep(i, part, null!, null!), _ => { }, () => { }, () => { }, () => { }).Report();
        // The shell's only working delegate opens a step through SoloWindows.OpenStep; the results
        // window it leaves open is taken as PostWindow.Current.
        var w = PostWindow.Current!;
        Pump(200);
        // On the report page the results tab is hidden and SoloOnReportPage reports true.
        Assert.True(Field<TabPage>(w, "reportPage").Visible && !Field<TabPage>(w, "resultPage").Visible && w.SoloOnReportPage);
        // The back button is found by its accessible name; Single fails on none or more than one.
        All(w).OfType<Button>().Single(b => b.AccessibleName == "Back to the results").PerformClick();
        Pump(200);
        Assert.True(Field<TabPage>(w, "resultPage").Visible && !w.SoloOnReportPage);
        // After going back the results tab must fill more than 90 % of the split's first panel:
        // with a panel 1000 px wide, 900 px or less fails.
        Assert.True(Field<TabPage>(w, "resultPage").Width > Field<SplitContainer>(w, "split").Panel1.Width * 9 / 10);
    }

    [Fact]
    public void VideoStudioOpensOnTheRunsViewAndEncodesItsFramesThroughTheInstalledEngine()
    {
        var (geo, part) = TestEnv.Duct();
        using var _ = geo;
        var r = Run(part, 2.0);
        // The results window's video message opens the video studio on this run.
        Page(Open(part, r), "video");                                            // the stand-in engine's 3D export
        var studio = VideoStudio.Current!;
        Assert.Contains("Video studio · duct · Duct · Run 1", studio.Text);

        // A blank 64 x 48 bitmap saved as JPEG gives the frame bytes; every frame sent below is
        // this same image.
        using var bmp = new System.Drawing.Bitmap(64, 48);
        using var jpg = new MemoryStream();
        bmp.Save(jpg, System.Drawing.Imaging.ImageFormat.Jpeg);
        // Sends one recording as the page would: a start, three frames numbered 0 to 2 as base64
        // JPEG data URLs, then an end naming the video Flow at 30 fps; then waits up to 30 s for
        // the studio's status to contain until.
        void Film(string until)
        {
            Page(studio, "videoStart");
            for (int i = 0; i < 3; i++) Page(studio, "frame", "{\"i\":" + i + ",\"data\":\"data:image/jpeg;base64," + Convert.ToBase64String(jpg.ToArray()) + "\"}");
            Page(studio, "videoEnd", "{\"name\":\"Flow\",\"fps\":30}");
            Pump(30000, () => studio.LastStatus!.Contains(until));
        }
        // Videos and their frame folders live under the run's results folder.
        var videos = Path.Combine(Studies.ResultsDir(r), "videos");
        Film("could not");                                                      // no engine installed: no encoder
        Assert.Contains("the video encoder (ffmpeg) was not found", studio.LastStatus);
        // Without an encoder the three frames are still kept, one f*.jpg each, in a folder named
        // after the video.
        Assert.Equal(3, Directory.GetFiles(Path.Combine(videos, "Flow frames"), "f*.jpg").Length);

        SoloEngine.TestStart = psi =>                                            // the installer's window: its -NoExit shell ends with its input
        {
            // Redirecting the streams needs UseShellExecute off; closing standard input ends the
            // shell, and reading all its output before WaitForExit keeps a full output pipe from
            // holding the process.
            psi.UseShellExecute = false; psi.RedirectStandardInput = psi.RedirectStandardOutput = true;
            using var p = System.Diagnostics.Process.Start(psi)!;
            p.StandardInput.Close(); p.StandardOutput.ReadToEnd(); p.WaitForExit();
        };
        EngineInfo.Repair(null!);                                               // Settings › Install the simulation engine…
        // The failure message is the engine line, so a failed install shows why.
        Assert.True(EngineInfo.Line().installed, EngineInfo.Line().line);
        Film("Saved");
        // With the encoder in place the same three frames become Flow.mp4.
        Assert.StartsWith("Saved: Flow.mp4", studio.LastStatus);
        // ffprobe decodes the first video stream and prints its codec and counted frames as one
        // CSV line, so h264,3 means all three frames sent were encoded.
        var probe = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ffprobe", "-v error -count_frames -select_streams v:0 "
            + "-show_entries stream=codec_name,nb_read_frames -of csv=p=0 \"" + Path.Combine(videos, "Flow.mp4") + "\"") { RedirectStandardOutput = true, UseShellExecute = false })!;
        Assert.Equal("h264,3", probe.StandardOutput.ReadToEnd().Trim());
    }

    [Fact]
    public void CompareShowsTwoRunsDifferencesAndOpensIn3D()
    {
        var (geo, part) = TestEnv.Duct();
        using var _ = geo;
        var a = Run(part, 2.0);
        // Twice the first run's inlet speed, the one set-up difference the compare must find.
        var b = Run(part, 4.0);
        // The compare message from the second run's results window opens the compare window.
        Page(Open(part, b), "compare");
        Assert.NotNull(CompareWindow.Current);
        // TestPick compares runs 0 and 1 and returns the table as lines of cells joined by " | ".
        var dump = CompareWindow.TestPick(0, 1).Split('\n');
        // Row 2: 15.98 − 4.068 = 11.91 Pa, about +293 % of the first run's drop; neither summary
        // carries an uncertainty, so the percent is not judged.
        Assert.Equal("Pressure drop | 4.068 Pa | 15.98 Pa | 11.91 Pa | +292.9 %  (its uncertainty is not known)", dump[2]);
        // Row 4 doubles, as the inlet speed does, and is marked as set by the inlet.
        Assert.Contains("| +100.0 %  (set by the inlet: the change you made)", dump[4]);
        Assert.Contains("What differs in the set-up: inlet velocity 2 m/s → 4 m/s", dump);
        CompareWindow.TestIn3d();                                               // both runs have the stand-in engine's 3D export
        // With no 3D compare window the text is null and the assertion fails.
        Assert.EndsWith("compare in 3D", Compare3DWindow.Current?.Text);
    }

    // --- the rules they rest on ---

    const string Converged = "{\"grade\":\"converged\",\"text\":\"Converged: the residuals fell four decades. More.\"";
    /// <summary>
    /// The hottest place, 45 °C, is 5 K over the 40 °C limit (margin_K −5). Converged above leaves
    /// its object open, so each use appends further fields and the closing brace.
    /// </summary>
    const string HotPart = "{\"t_amb_c\":20,\"limit_c\":40,\"margin_K\":-5,\"power_W\":5,\"warming\":25,\"hottest\":{\"label\":\"the part's surface\",\"T_max_c\":45,\"T_avg_c\":30}}";

    [Fact]
    public void VerdictComesFromTheSummarysConvergenceRecordAndTheHeatLimit()
    {
        var (geo, part) = TestEnv.Duct();
        using var _ = geo;
        var r = Run(part, 2.0);
        (string text, bool longer, System.Drawing.Color fore) Verdict(string? convergence, string? heat = null)
        {
            // Each case rewrites the summary: the convergence record is removed and set again only
            // when given, while a given heat record stays in the file for the cases after it.
            Summary(r, s => { s.Remove("convergence"); if (convergence != null) s["convergence"] = JsonNode.Parse(convergence); if (heat != null) s["heat"] = JsonNode.Parse(heat); });
            var w = Open(part, r);
            return (Field<Label>(w, "verdict").Text, Field<Button>(w, "verdictLonger").Visible, Field<Label>(w, "verdict").ForeColor);
        }
        // Expected fore colours of the verdict label for its three grades, which the code names
        // green, amber and red.
        System.Drawing.Color green = System.Drawing.Color.FromArgb(27, 94, 32), amber = System.Drawing.Color.FromArgb(122, 69, 0), red = System.Drawing.Color.FromArgb(183, 28, 28);

        // With no convergence record the verdict is SoloVerdict.NoRecord in a fourth colour, with
        // no button for longer text.
        Assert.Equal((SoloVerdict.NoRecord, false, System.Drawing.Color.FromArgb(51, 64, 80)), Verdict(null));
        Assert.Equal(("Converged: the residuals fell four decades. More.", false, green), Verdict(Converged + "}"));
        Assert.Equal(("Converged: the residuals fell four decades. More.", true, amber), Verdict(Converged + ",\"precision\":{\"level\":\"trends\"}}"));   // the engine's level wins
        // Stopping during start-up drops the "Converged: " prefix and turns the verdict amber with
        // its longer text offered, though the grade still says converged.
        Assert.Equal(("the residuals fell four decades. More.", true, amber), Verdict(Converged + ",\"stopped_in_startup\":true}"));
        // The heat limit goes in front of the convergence text: 45 − 40 = 5 K above, and a failed
        // limit makes the whole verdict red.
        Assert.Equal(("Too hot: the hottest place is 5 K above your limit. Converged: the residuals fell four decades. More.", false, red), Verdict(Converged + "}", HotPart));
        SetUnits("us");
        // In US units the same 5 K margin is 5 × 1.8 = 9 °F; a difference gets no 32° offset.
        Assert.StartsWith("Too hot: the hottest place is 9 °F above your limit.", Verdict(Converged + "}", HotPart).text);
    }

    [Fact]
    public void TilesShowPressureHeatAndForceInTheChosenUnits()
    {
        var (geo, part) = TestEnv.Duct();
        using var _ = geo;
        // At 4 m/s through 20 x 20 mm the flow is 1.6 l/s.
        var r = Run(part, 4.0);
        Summary(r, s => s["heat"] = JsonNode.Parse(HotPart));
        (string head, Dictionary<string, string> tiles) Shown(string units) { SetUnits(units); var w = Open(part, r); return (Field<Label>(w, "head").Text, Tiles(w)); }

        var (head, si) = Shown("si");
        // The heading puts no-break spaces between number and unit; the margin is 45 − 40 = 5 K.
        Assert.Equal("Hottest 45\u00A0℃: the part's surface, 5 K ABOVE your limit of 40\u00A0℃", head);
        Assert.Equal(new[] { "45 °C", "5 K over", "15.98 Pa", "1.659", "1.6 l/s" },
            new[] { "Hottest: the part's surface", "Margin to your limit", "Pressure drop", "Loss coefficient K", "Flow rate" }.Select(k => si[k]));
        var (_, us) = Shown("us");
        // 45 °C is 113 °F, the 5 K margin 9 °F, 15.98 Pa about 0.06417 inH₂O and 1.6 l/s about
        // 3.39 CFM; the loss coefficient has no unit and stays 1.659.
        Assert.Equal(new[] { "113 °F", "9 °F over", "0.06417 inH₂O", "1.659", "3.39 CFM" },
            new[] { "Hottest: the part's surface", "Margin to your limit", "Pressure drop", "Loss coefficient K", "Flow rate" }.Select(k => us[k]));

        // Leaves the summary with a force record only, so the heading turns to drag.
        Summary(r, s => { s.Remove("pressure_drop"); s.Remove("ports"); s.Remove("heat"); s["Aref_m2"] = 0.01;
            s["forces"] = JsonNode.Parse("{\"part\":{\"drag_N\":12.5,\"Cd\":0.9,\"F_N\":[12.5,0,0],\"M_Nm\":[0,0,0],\"cofr_m\":[0,0.1,0],\"Aref_m2\":0.01}}"); });
        // 12.5 N of drag with Cd 0.9 over 0.01 m²; the is-pattern only unpacks the tuple Shown
        // returns.
        Assert.Equal(("Drag 12.5 N (Cd 0.9 · A 0.01 m²)", "12.5 N"), Shown("si") is var f1 ? (f1.head, f1.tiles["Drag"]) : default);
        // 12.5 N is about 2.81 lbf and 0.01 m² about 0.108 ft²; Cd has no unit and reads 0.9 in
        // both systems.
        Assert.Equal(("Drag 2.81 lbf (Cd 0.9 · A 0.108 ft²)", "0.9"), Shown("us") is var f2 ? (f2.head, f2.tiles["Cd"]) : default);
        // the copied moments are about the point their heading names: the run's own moment centre
        var copied = PostWindow.MeasureTest("forcetext").Split('\n');
        Assert.Contains("moments about the run's moment centre", copied[0]);
        // The whole part's row: force 12.5, 0, 0 then moments 0, 0, 0, as F_N and M_Nm hold them,
        // tab-separated.
        Assert.StartsWith("Whole part\t12.5\t0\t0\t0\t0\t0\t", copied[2]);
        // a range converts both ends, and converting it again gives the same text
        Assert.Equal("68 – 86 °F (20 – 30 °C)", RunText.InUnits("20 – 30 °C", true, true));
        // The second InUnits gets text already converted and returns it unchanged; 2 m/s is 6.562
        // ft/s.
        Assert.Equal("6.562 – 13.12 ft/s (2 – 4 m/s)", RunText.InUnits(RunText.InUnits("2 – 4 m/s", true, true), true, true));
    }

    [Fact]
    public void CompareJudgesADifferenceByTheRunsUncertaintyAndGivesTemperatureDifferencesNoPercent()
    {
        var (geo, part) = TestEnv.Duct();
        using var _ = geo;
        var a = Run(part, 2.0);
        var b = Run(part, 4.0);
        // Both runs get a ±5 % band on the pressure drop, drops of 100 and 103 Pa, and hottest
        // places of 50 and 60 °C.
        foreach (var (r, dp, t) in new[] { (a, 100, 50), (b, 103, 60) })
            Summary(r, s => { s["convergence"] = JsonNode.Parse(Converged + ",\"precision\":{\"level\":\"good\",\"bands_pct\":{\"Δp\":5}}}");
                s["pressure_drop"]!["total_Pa"] = dp; s["heat"] = JsonNode.Parse("{\"t_amb_c\":20,\"hottest\":{\"label\":\"s\",\"T_max_c\":" + t + "}}"); });
        // Units are read when the compare window opens, so it is closed and opened again for each
        // unit system.
        string[] Rows(string units) { SetUnits(units); CompareWindow.CloseCurrent(); SoloWindows.OpenCompare(part, null, null); return CompareWindow.TestPick(0, 1).Split('\n'); }

        var si = Rows("si");
        // Temperatures get a difference but no percent, which leaves the last cell empty.
        Assert.Equal("Hottest place | 50 °C | 60 °C | 10 °C | ", si[2]);
        // 103 − 100 = 3 Pa, +3.0 %, smaller than the ±5 % bands, so within the noise.
        Assert.Equal("Pressure drop | 100 Pa (±5.0 %) | 103 Pa (±5.0 %) | 3 Pa | +3.0 %  (within the noise)", si[3]);
        Assert.EndsWith("| 1.659 (±5.0 %) | −0.03016 | −1.8 %  (within the noise)", si[4]);                   // K follows the drop's band
        Assert.Contains(si, l => l.StartsWith("Within the noise: the difference is smaller than the two runs' uncertainties"));
        var us = Rows("us");
        Assert.Equal("Hottest place | 122 °F | 140 °F | 18 °F | ", us[2]);                                      // a difference: ×1.8, no offset
        // 100 Pa is about 0.4015 inH₂O; the percent is the same in either unit system.
        Assert.StartsWith("Pressure drop | 0.4015 inH₂O (±5.0 %) | 0.4135 inH₂O (±5.0 %) | 0.01204 inH₂O | +3.0 %", us[3]);
        // The set-up difference is shown in US units too: 2 and 4 m/s as ft/s.
        Assert.Contains("What differs in the set-up: inlet velocity 6.562 ft/s → 13.12 ft/s", us);
    }
}
