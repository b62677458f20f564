/*
 * Static entry points of the results window: `Open` keeps one shared instance in `current`,
 * reusing it for the same document or replacing it for another, then loads a job folder and
 * optionally follows a running job. `Live` and `LiveTick` poll that job every three seconds
 * through a link label and stop once results exist or the run is no longer live. `FillParam`
 * builds the parameter-study table from a JSON element. The static Test and Ai methods drive the
 * same shared instance and report back as a short string, with "no window" when no usable window
 * exists.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Calsavel.CadShape;
using Microsoft.Web.WebView2.WinForms;

namespace Calsavel;

/// <summary>
/// The one page for results (B1): reports, runs, cases and one study if there is one,
/// and videos of the flow.
/// </summary>
public sealed partial class PostWindow : Form
{
    /// <summary>This instance is showing the model being edited itself.</summary>
    private bool RunLive => LiveDoc != null && ReferenceEquals(LiveDoc, doc);

    private void ShowLive()
    {
        var wv = page as WebView2;
        if (wv?.CoreWebView2 == null) return;
        liveShown = RunLive;
        wv.CoreWebView2.ExecuteScriptAsync(
            "document.querySelectorAll(\"a[href^='calsavel://']\").forEach(a=>{" +
            "a.style.opacity=" + (RunLive ? "'0.45'" : "''") + ";" +
            "a.style.pointerEvents=" + (RunLive ? "'none'" : "''") + ";" +
            "a.title=" + (RunLive ? "'Available when the current run has ended.'" : "''") + ";})");
    }

    /// <summary>
    /// Runs the action and turns any exception into a log entry with the full exception text plus a
    /// notice showing only its message, so a click handler wrapped in it does not let the exception
    /// escape.
    /// </summary>
    private void Guard(Action a) { try { a(); } catch (Exception x) { Log.Write("study quality action: " + x.ToString()); Ui.Notice("note", "Calsavel: " + x.Message, true, this); } }

    /// <summary>
    /// Any error from `Close` is ignored, and `current` is cleared even then, so the next `Open`
    /// builds a new window.
    /// </summary>
    public static void CloseCurrent()
    {
        try { if (current != null && !current.IsDisposed) current.Close(); } catch { }
        current = null;
    }

    public static void Open(CadShape.Application app, PartDocument doc, string? jobFolder = null,
        string? runningJob = null, Action? openRunStatus = null)
    {
        // The same document reuses the existing window: it is reloaded for the job folder, its
        // live line is reset, it is restored if minimised and brought to the front, rather than
        // rebuilt.
        if (current != null && !current.IsDisposed && ReferenceEquals(current.doc, doc))
        {
            current.Load(jobFolder);
            current.Live(runningJob, openRunStatus);
            if (current.WindowState == FormWindowState.Minimized) current.WindowState = FormWindowState.Normal;
            Ui.Front(current);
            return;
        }
        // A window showing another document is closed before the new one is made, and errors from
        // closing are swallowed.
        try { current?.Close(); } catch { }
        var s = UserSettings.Load();
        // The opt-in is asked only in "ask" mode, off the free plan, and when `TakeAsked` returns
        // false. A null answer leaves the setting as it is and saves nothing.
        if (s.AiReports == "ask" && !SoloPlan.IsFree && !SoloAiFirst.TakeAsked())
        {
            // Asked here once (ask mode only).
            bool? v = OptIn();
            if (v != null) { s.AiReports = v == true ? "yes" : "no"; if (v == true) SoloAiConsent.Yes(s); s.Save(); }
        }
        // The stopwatch splits opening into construction, loading and showing. For example, marks
        // at 120 ms and 450 ms and a final 500 ms log window 120, load 330, shown 50.
        var sw = Stopwatch.StartNew();
        try { app.StatusBarText = "Calsavel: opening 6 Post-processing…"; } catch { }
        Cursor.Current = Cursors.WaitCursor;
        current = new PostWindow(app, doc);
        long tWin = sw.ElapsedMilliseconds;
        current.Load(jobFolder);
        long tLoad = sw.ElapsedMilliseconds;
        current.Live(runningJob, openRunStatus);
        Ui.Modeless(current, Ui.Owner);
        Cursor.Current = Cursors.Default;
        try { app.StatusBarText = ""; } catch { }
        Log.Write("6 Post-processing: window " + tWin + " ms · runs and answer " + (tLoad - tWin) + " ms (of it: " + (current.loadTimes ?? "") + ") · shown " + (sw.ElapsedMilliseconds - tLoad) + " ms");
    }

    /// <summary>
    /// A null job hides the live line and stops the timer. The timer, its disposal and the click
    /// handler are wired only on the first non-null call, so later calls do not stack handlers.
    /// Each call then restarts the timer and ticks at once, so the line appears without a
    /// three-second wait.
    /// </summary>
    private void Live(string? job, Action? openStatus)
    {
        liveJob = job;
        liveOpen = openStatus;
        if (job == null) { liveRun.Visible = false; liveTimer?.Stop(); return; }
        if (liveTimer == null)
        {
            liveTimer = new System.Windows.Forms.Timer { Interval = 3000 };
            liveTimer.Tick += (_, _) => LiveTick();
            Disposed += (_, _) => { liveTimer.Stop(); liveTimer.Dispose(); };
            // If the followed run already has summary.json, following stops and its results are
            // loaded. Otherwise the open-status callback runs.
            liveRun.LinkClicked += (_, _) => Guard(() =>
            {
                if (liveJob == null) return;
                var r = Studies.Runs(doc, null, false).FirstOrDefault(x => string.Equals(x.JobFolder, liveJob, StringComparison.OrdinalIgnoreCase));
                if (r != null && File.Exists(Path.Combine(Studies.ResultsDir(r) ?? "", "summary.json")))
                {
                    // The job is copied first because `Live(null, null)` clears `liveJob`.
                    string j = liveJob;
                    Live(null, null);
                    Load(j);
                    return;
                }
                liveOpen?.Invoke();
            });
        }
        liveTimer.Start();
        LiveTick();
    }

    /// <summary>
    /// Finds the run by job folder without regard to case, collects its results and rewrites the
    /// link text. It counts as finished once summary.json exists in the results folder. Exceptions
    /// are only logged, so a failing poll leaves the timer running.
    /// </summary>
    private void LiveTick()
    {
        if (liveJob == null || IsDisposed) return;
        try
        {
            var r = Studies.Runs(doc, null, false).FirstOrDefault(x => string.Equals(x.JobFolder, liveJob, StringComparison.OrdinalIgnoreCase));
            string who = r != null ? $"Run {r.N}" : "The newest run";
            var state = RunState.Read(liveJob);
            if (r != null) Studies.CollectResults(r);
            bool done = r != null && File.Exists(Path.Combine(Studies.ResultsDir(r) ?? "", "summary.json"));
            string line = state.Line ?? "";
            // Drops the 10-character "Running · " prefix and lower-cases the 9-character "Queued ·
            // " one, so "Queued · 2 ahead" becomes "queued · 2 ahead". The not-live branch below
            // uses `state.Line` unchanged.
            if (line.StartsWith("Running · ")) line = line[10..];
            else if (line.StartsWith("Queued · ")) line = "queued · " + line[9..];
            liveRun.Text = done ? who + " has finished · show its results ›"
                : state.Live ? who + " is running · " + line + " · Run status ›"
                : who + ": " + state.Line + " · Run status ›";
            liveRun.Links.Clear();
            // Only the trailing phrase is clickable: the link starts at the last occurrence of
            // "show its results" or "Run status" and runs to the end of the text, including the ›.
            int at = liveRun.Text.LastIndexOf(done ? "show its results" : "Run status", StringComparison.Ordinal);
            liveRun.Links.Add(at, liveRun.Text.Length - at);
            liveRun.Visible = true;
            // Once stopped here, the timer starts again only through another `Live` call.
            if (done || !state.Live) liveTimer?.Stop();
        }
        catch (Exception x) { Log.Write("post live line: " + x.Message); }
    }

    /// <summary>
    /// Builds one row per case, tagged with its job folder. The first column holds the parameter
    /// value and its unit, followed by at most three quantity columns. The method then sets the
    /// header and note and sizes the list to its rows.
    /// </summary>
    private void FillParam(JsonElement ps)
    {
        bool us = Units.US(doc);
        string name = ps.GetProperty("name").GetString()!;
        string unit = ps.TryGetProperty("unit", out var uu) ? uu.GetString()! : "";
        string aim = ps.TryGetProperty("aim", out var au) ? au.GetString()! : "";
        // `dp` is the aim up to its last colon. For example, "m:outlet:flow:min" gives
        // "m:outlet:flow", and "tmax:min" gives "tmax".
        string dp = string.IsNullOrEmpty(aim) ? "" : aim[..aim.LastIndexOf(':')];
        double? best = ps.TryGetProperty("best_value", out var bv) && bv.ValueKind == JsonValueKind.Number ? bv.GetDouble() : null;
        var cases = ps.GetProperty("cases").EnumerateArray().ToList();

        // Columns: the named aim plus the quantities the cases were asked for.
        var cols = new List<string>();
        // The four standard quantities are added in this fixed order, each only if at least one
        // case's results contain it.
        foreach (var q in new[] { "dp", "flow", "drag", "tmax" })
            if (cases.Any(c => c.GetProperty("results").TryGetProperty(q, out _))) cols.Add(q);
        if (dp.StartsWith("m:") && !cols.Contains(dp)) cols.Add(dp);
        cols = cols.Take(3).ToList();        // more columns than readable is worse than fewer (L2.10)
        // Worked case: dp, flow, drag and tmax are cut to dp, flow, drag. If the aim is "tmax", it
        // then replaces drag, giving dp, flow, tmax.
        if (dp.Length > 0 && !cols.Contains(dp)) // the named aim always keeps its column
        {
            if (cols.Count == 0) cols.Add(dp);
            else cols[^1] = dp;
        }
        bool liquid = false; try { liquid = run != null && RunText.Liquid(new[] { run.JobFolder, ResDir }); } catch { }
        var (fk, fu) = Units.FlowUnit(us, liquid);

        string Head(string cy)
        {
            // The four standard keys get fixed labels. Any other key shows its second
            // colon-separated part plus a word chosen by its ending, and an unmatched ending gives
            // "heat".
            if (cy == "dp") return "Δp"; if (cy == "flow") return "Flow"; if (cy == "drag") return "Drag"; if (cy == "tmax") return "Hottest";
            string nm = cy.Split(':')[1];
            return (cy.EndsWith(":flow") ? nm + " flow" : cy.EndsWith(":force") ? nm + " force" : cy.EndsWith(":pt") ? nm + " pt" : cy.EndsWith(":T") ? nm + " T" : nm + " heat");
        }

        paramList.BeginUpdate();
        paramList.Items.Clear(); paramList.Columns.Clear();
        paramList.Columns.Add(unit.Length > 0 ? name + " [" + unit + "]" : name);
        foreach (var cy in cols) paramList.Columns.Add(Head(cy) + (cy == dp ? " ★" : ""));
        int n = 0;
        foreach (var c in cases)
        {
            double v = c.GetProperty("value").GetDouble();
            string jf = c.GetProperty("job").GetString()!;
            var results = c.GetProperty("results");
            // A case counts as finished when its results object has any property. Missing cells of
            // unfinished cases show the case status or "…", while those of finished cases stay
            // blank.
            bool finished = results.EnumerateObject().Any();
            if (finished) n++;
            // The best marker and highlight need `best_value` to equal the case value exactly,
            // since the doubles are compared with ==.
            var it = new ListViewItem(Fmt.Sig4(v) + (best == v ? "  ✓ best" : ""));
            it.Tag = jf;
            foreach (var cy in cols)
            {
                string t;
                if (results.TryGetProperty(cy, out var rv) && rv.ValueKind == JsonValueKind.Number) t = ValueText(cy, rv.GetDouble(), new Readout { UnitSys = us, Liquid = liquid, FlowFactor = fk, FlowUnit = fu });
                else t = finished ? "" : c.TryGetProperty("status", out var st) ? st.GetString()! : "…";
                it.SubItems.Add(t);
            }
            if (best == v) { it.BackColor = Color.FromArgb(232, 245, 233); it.Font = new Font(paramList.Font, FontStyle.Bold); }
            if (!finished) it.ForeColor = Card.Grey;
            paramList.Items.Add(it);
        }
        paramList.EndUpdate();
        // Without a numeric "of", the expected total is the number of listed cases.
        int of = ps.TryGetProperty("of", out var of2) && of2.ValueKind == JsonValueKind.Number ? of2.GetInt32() : cases.Count;
        paramHead.Text = "Parameter study: " + name + ", " + n + " of " + of + " cases finished";
        var com = ps.TryGetProperty("aim_label", out var al) ? al.GetString() : null;
        // A best value is reported only once two cases have finished. With more than two cases, a
        // best equal to the first or last listed value gets the end-of-range remark.
        paramNote.Text = (best is double bb && n >= 2)
            ? "Best (" + com + "): " + name + " = " + Fmt.Sig4(bb) + " " + unit + (cases.Count > 2 && (bb == cases.First().GetProperty("value").GetDouble() || bb == cases.Last().GetProperty("value").GetDouble()) ? " (at the end of the range: values beyond it were not run)." : ".")
            : (n >= 2 ? "No aim chosen: the cases side by side." : "The comparison starts once two cases have finished.");
        paramNote.Text += (n < of ? " The rest are queued or running; the table grows as they finish." : "") + " Double-click a case to show it.";
        // The height is the first row's top plus one row height per item plus padding, so every
        // row shows without scrolling. The scaled fallbacks apply when there are no rows.
        int rowh = paramList.Items.Count > 0 ? paramList.GetItemRect(0).Height : Ui.Px(20);
        int top = paramList.Items.Count > 0 ? paramList.GetItemRect(0).Top : Ui.Px(26);
        paramList.Height = top + paramList.Items.Count * rowh + Ui.Px(6);
        paramHead.Visible = paramList.Visible = paramNote.Visible = true;
        paramList.Width = 0;
        // The width passed on is at least 300 scaled pixels, or 400 when the list has no parent.
        FitParam(Math.Max(Ui.Px(300), (paramList.Parent?.ClientSize.Width - Ui.Px(20)) ?? Ui.Px(400)));
    }
    public static bool IsOpen => current != null && !current.IsDisposed && current.Visible;

    /// <summary>
    /// Scales the value by the factor `Units.FlowUnit` gives for this run's liquid flag and appends
    /// the matching unit text.
    /// </summary>
    private string FlowText(double m3s, bool us)
    {
        var (fk, fu) = Units.FlowUnit(us, runLiquid);
        return Fmt.Sig4(m3s * fk) + " " + fu;
    }

    /// <summary>What the parameter study shows right now: the header, the columns and
    /// the rows (QA V5.4). One line per part, so a test can assert on it.</summary>
    public static string ParamTest()
    {
        // Returns the header, the column titles joined by " | ", one line per row, the note and
        // the png path, separated by newlines.
        var f = current;
        if (f == null || f.IsDisposed || f.run == null) return "no window";
        if (!f.paramList.Visible) return "no parameter study";
        return f.paramHead.Text + "\n" +
            string.Join(" | ", f.paramList.Columns.Cast<ColumnHeader>().Select(c => c.Text)) + "\n" +
            string.Join("\n", f.paramList.Items.Cast<ListViewItem>().Select(i =>
                string.Join(" | ", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text)))) + "\n" +
            f.paramNote.Text + "\npng: " + (f.paramPng ?? "");
    }

    /// <summary>
    /// The three report names map to Report, labels ending in "video" map to Videos, and anything
    /// else maps to Add.
    /// </summary>
    private static string ChipRow(string chip)
    {
        if (chip is "2-page summary" or "Full technical report" or "Standard report") return "Report";
        return chip.EndsWith("video") ? "Videos" : "Add";
    }

    /// <summary>
    /// True or false only for the four named chips, null for all others.
    /// </summary>
    private static bool? ChipInside(string chip)
    {
        if (chip is "Wake video" or "Cut behind the part") return false;
        if (chip is "Sweep video" or "Streamlines video") return true;
        return null;
    }

    public static string TestSubmit(string text, string? fmts) => TestSubmit(text, fmts, null);

    /// <summary>
    /// Clears every chip, then checks those whose text matches a comma-separated label exactly,
    /// ignoring unknown labels. It returns the checked chips and the checked format keys.
    /// </summary>
    public static string TestTick(string? labels)
    {
        if (current == null || current.IsDisposed) return "no window";
        var want = (labels ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
        foreach (var t in current.chipButtons) t.Checked = false;
        foreach (var w in want)
        {
            var box = current.chipButtons.FirstOrDefault(x => x.Text == w);
            if (box != null) box.Checked = true;
        }
        return string.Join(", ", current.chipButtons.Where(b => b.Checked).Select(b => b.Text)) +
            " | formats " + string.Join(",", current.formats.Where(kv => kv.Value.Checked).Select(kv => kv.Key));
    }

    public static string TestLayout()
    {
        if (current == null || current.IsDisposed) return "no window";
        var col = current.outputs.Parent as ScrollableControl;
        return $"window {current.Width}x{current.Height} · made-so-far {current.outputs.Height} px (min {MinMade}) · report column {col?.ClientSize.Height} px, scroll {col?.AutoScrollMinSize.Height} · top {current.tiles.Parent?.Height} px";
    }

    /// <summary>
    /// `Poll` and `ListOutputs` run first so that a question arriving since the last poll has set
    /// `answerDir`.
    /// </summary>
    public static string TestAnswer(string text)
    {
        if (current == null || current.IsDisposed) return "no window";
        current.Poll();
        current.ListOutputs();
        if (current.answerDir == null) return "no question waiting";
        current.Answer(current.answerDir, text);
        return "answered";
    }

    public static string TestPickRun(string label)
    {
        if (current == null || current.IsDisposed) return "no window";
        // Takes the first run whose label starts with the text (ignoring case) or contains it
        // (matching case).
        int i = current.runs.FindIndex(r => r.Label.StartsWith(label, StringComparison.OrdinalIgnoreCase) || r.Label.Contains(label));
        if (i < 0) return "no run " + label;
        current.picker.SelectedIndex = i;
        return "picked " + current.runs[i].Label;
    }

    public static string AiReport(string? brief) => AiReport(brief, null, true, null);

    public static string AiReport(string? brief, string? video, bool report) => AiReport(brief, video, report, null);

    /// <summary>
    /// Null counts as empty, trailing slashes or backslashes are ignored, and the comparison
    /// ignores case, so "C:\Jobs\A\" equals "c:/jobs/a" only after trimming the end.
    /// </summary>
    private static bool SameJob(string? a, string? b) =>
        string.Equals((a ?? "").TrimEnd('\\', '/'), (b ?? "").TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Refuses when there is no run, figures are being made, or a given job differs from the shown
    /// run.
    /// </summary>
    public static string AiReport(string? brief, string? video, bool report, string? job)
    {
        if (current == null || current.IsDisposed || current.brief == null) return "no window";
        var f = current;
        if (f.run == null || f.makingFigures) return "not ready";
        if (job != null && !SameJob(f.run.JobFolder, job)) return "other run";
        // With brief "Short", video "" and report true, the text becomes "Short", a blank line,
        // then "Video: a video of the flow", and mp4 is checked.
        f.brief.Text = ((report ? brief ?? "" : "") +
            (video != null ? (report && !string.IsNullOrWhiteSpace(brief) ? "\n\n" : "") + "Video: " + (string.IsNullOrWhiteSpace(video) ? "a video of the flow" : video.Trim()) : "")).Trim();
        if (video != null && f.formats.TryGetValue("mp4", out var mp4)) mp4.Checked = true;
        // Without a report, the document formats are unchecked. If that leaves nothing checked,
        // pdf is checked so `Submit` always has a format.
        if (!report)
            foreach (var key in new[] { "pdf", "docx", "pptx", "html" })
                if (f.formats.TryGetValue(key, out var box)) box.Checked = false;
        if (!f.formats.Values.Any(c => c.Checked) && f.formats.TryGetValue("pdf", out var pdf)) pdf.Checked = true;
        f.Submit();
        return "submitted";
    }

    /// <summary>
    /// Requires a 3D view of the shown run, opens the video studio and hands it the prompt, the own
    /// flag and the completion callback. "started" means only that the studio received these
    /// settings.
    /// </summary>
    public static string AiVideo(string? brief, bool own, string? job, Action<string, string>? done)
    {
        if (current == null || current.IsDisposed) return "no window";
        var f = current;
        if (f.run == null || f.makingFigures || View3dOf(f.run) == null) return "not ready";
        if (job != null && !SameJob(f.run.JobFolder, job)) return "other run";
        OpenStudio(f.app, f.doc, f.runs, f.run);
        var studio = VideoStudio.Current;
        if (studio == null || studio.IsDisposed) return "not ready";
        studio.AutoPrompt = string.IsNullOrWhiteSpace(brief) ? "A short, calm film of the flow: the part, then how the flow goes." : brief.Trim();
        studio.AutoOwn = own;
        studio.AutoDone = done;
        return "started";
    }

    /// <summary>
    /// `testFlags` is static and set before `Submit`. Exactly the listed format keys end up
    /// checked.
    /// </summary>
    public static string TestSubmit(string text, string? fmts, string? flags)
    {
        if (current == null || current.IsDisposed) return "no window";
        testFlags = flags;
        current.brief.Text = text;
        var want = (fmts ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);
        foreach (var kv in current.formats) kv.Value.Checked = want.Contains(kv.Key);
        current.Submit();
        return "submitted";
    }

    public static string TestQuality(string? action)
    {
        if (current == null || current.IsDisposed) return "no window";
        current.tabs.SelectedIndex = 0;
        if (string.IsNullOrEmpty(action)) return "tab " + current.tabs.SelectedTab?.Text;
        if (current.page is WebView2 wv && wv.CoreWebView2 != null)
        {
            // Serialising the selector makes it a valid JavaScript string literal even if the
            // action contains quotes. A missing link falls back to an object with an empty
            // `click`, so the script does not throw, and "clicked" is returned either way.
            string selector = JsonSerializer.Serialize("a[href='calsavel://" + action + "']");
            wv.CoreWebView2.ExecuteScriptAsync("(document.querySelector(" + selector + ")||{click(){}}).click()");
            return "clicked " + action;
        }
        return "no page";
    }

    /// <summary>
    /// Polls first, then lists each subfolder of `OutRoot` with its file names, followed by the
    /// texts of every output row.
    /// </summary>
    public static string TestDump()
    {
        if (current == null || current.IsDisposed || current.run == null) return "no window";
        current.Poll();
        var lines = new List<string> { "out root: " + current.OutRoot };
        if (Directory.Exists(current.OutRoot))
            foreach (var d in Directory.GetDirectories(current.OutRoot))
                lines.Add(Path.GetFileName(d) + ": " + string.Join(", ", Directory.GetFiles(d).Select(p => Path.GetFileName(p))));
        foreach (Control c in current.outputs.Controls) lines.Add("row: " + string.Join(" | ", TextsOf(c)));
        return string.Join("\n", lines);
    }
}
